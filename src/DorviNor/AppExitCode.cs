/*
 * Integer process exit codes, with 0 for success, -1 for an unknown failure and a block from
 * -123000 down to -123007 for specific failures, plus file extension strings written with a
 * leading dot.
 */
namespace DorviNor
{
    public static class ProcessExitCode
    {
        public const int SUCCESS = 0;
        public const int UNKNOWN_FAIL = -1;

        public const int NOT_CALLED = -123000;
        public const int CREATION_FAILED = -123001;
        public const int ONLY_ALLOW_1_PROCESS_MEANTIME = -123002;
        public const int ENVVAR_NOT_EXIST = -123003;
        public const int FILE_NOT_EXIST = -123004;
        public const int FOLDER_NOT_EXIST = -123005;
        public const int INDEX_ERROR = -123006;
        public const int PARAM_COUNT_ERROR = -123007;

    }

    public struct AppCommonConsts
    {
        public const string EXTENSION_EXE = ".exe";
        public const string EXTENSION_MSI = ".msi";
        public const string EXTENSION_ZIP = ".zip";
        public const string EXTENSION_MSP = ".msp";
    }
}
