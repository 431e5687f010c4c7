namespace DorviNor {
    using System.Collections.Generic;
    using System.Text;
    using LogWrapper;

    public class DiagResult {
        public string ModuleName {
            get;
            private set;
        }
        public DiagResultStatus ResultStatus {
            get;
            private set;
        }
        public List<ErrorResultObj> ErrorObjList {
            get;
            private set;
        }

        /// <summary>
        /// Joins the codes with commas, e.g. "E1" and "E2" give "E1,E2". Empty when the list is
        /// null or empty.
        /// </summary>
        public string ErrorCode {
            get {
                string ret = string.Empty;
                for (int i = 0; ErrorObjList != null && i < ErrorObjList.Count; i++) {
                    ret += ErrorObjList[i].ErrorCode + ",";
                }

                if (!string.IsNullOrEmpty(ret)) {
                    ret = ret.Substring(0, ret.Length - 1);
                }

                return ret;
            }
        }

        /// <summary>
        /// Takes the text after "ValCode=" up to the next '&amp;' or the end, one per line. For
        /// example, "a?ValCode=12&amp;b=1" gives "12\n". A URL without the key makes
        /// IndexOf('&amp;', -1) throw, so that entry is logged and skipped.
        /// </summary>
        public string ValidationCode {
            get {
                StringBuilder ret = new StringBuilder();
                for (int i = 0; ErrorObjList != null && i < ErrorObjList.Count; i++) {
                    string url = ErrorObjList[i].ErrorUrl;
                    if (!string.IsNullOrEmpty(url)) {
                        try {
                            string valCodeKey = "ValCode=";
                            int keyStart = url.IndexOf(valCodeKey);

                            int valueEnd = url.IndexOf('&', keyStart);
                            if (valueEnd < 0) {
                                valueEnd = url.Length;
                            }
                            ret.Append(url.Substring(keyStart + valCodeKey.Length, valueEnd - keyStart - valCodeKey.Length));
                            ret.Append("\n");
                        } catch (System.Exception ex) {
                            Logger.Error("fail to get validation code" + ex.Message);
                        }
                    }
                }

                return ret.ToString();
            }
        }

        public DiagResult(string moduleName, DiagResultStatus resultStatus, List<ErrorResultObj> errorObjList) {
            this.ModuleName = moduleName;
            this.ResultStatus = resultStatus;
            this.ErrorObjList = errorObjList;
        }


    }
}
