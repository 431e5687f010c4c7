namespace DorviNor {
    /// <summary>
    /// Values are fixed at construction and stored exactly as passed, nulls included.
    /// </summary>
    public class ErrorResultObj {
        public string DeviceName { 
            get;
            private set;
        }
        public string ErrorCode { 
            get;
            private set;
        }
        public string ErrorUrl { 
            get;
            private set;
        }

        public ErrorResultObj(string deviceName, string errorCode, string errorURL) {
            this.DeviceName = deviceName;
            this.ErrorCode = errorCode;
            this.ErrorUrl = errorURL;
        }
    }
}
