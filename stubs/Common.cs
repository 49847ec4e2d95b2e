// Stand-in for the common library (DRAVEVIO.Robotics): the exception type, its return codes,
// exception helpers and the trace. Traces are written to standard output.
using System;

namespace DRAVEVIO.Robotics {
    public enum ReturnCodeRobAPI {
        RRC_OK = 0, RRC_SYNTAX_ERROR,
        E_MASTERSHIPNOTINITIALIZED, E_NOTAPPLICABLE, E_RAPID_UNDEFSYM, E_ACCESS_DENIED, E_RAPID_OUTPUT,
        E_RAPID_FRC, E_RAPID_RECURSIVE, E_RAPID_DUPLSYM, E_RAPID_ARGMISSED, E_RAPID_UNDEFREF,
        E_RAPID_UNSAFE, E_ILLEGAL_CHANGE, E_ILLEGAL_REGAIN, E_RAPID_SYNTAX_ERROR, E_RAPID_AMBIG_CALL,
        E_RAPID_PNAME, E_EXECUTION_SCOPE, E_RAPID_QUOTA, E_OP_NOT_ALLOWED, E_RAPID_CHECKSUM,
        E_RESTRICTED_IN_AUTO, E_NOT_EXECUTABLE
    }

    public class GeneralException : Exception {
        public GeneralException(ReturnCodeRobAPI code) : base(code.ToString()) {
            HResult = (int)code;
        }

        public GeneralException(string message, Exception inner) : base(message, inner) {
            HResult = inner.HResult;
        }
    }

    public static class NetTrace {
        public static void Write(string format, params object[] args) {
            Console.Write(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class ExceptionHelp {
        public static void ReThrowException(object owner, string method, GeneralException ex) {
            Trace("rethrown", owner, method, ex);
            throw ex;
        }

        public static void GenerateException(object owner, string method, Exception ex) {
            Trace("generated", owner, method, ex);
            throw new GeneralException(ex.Message, ex);
        }

        public static void HandleException(object owner, string method, Exception ex) {
            Trace("handled", owner, method, ex);
        }

        public static void TraceHandledSystemExceptions(object owner, string method, Exception ex) {
            Trace("handled", owner, method, ex);
        }

        public static void TraceHandledSystemExceptions(object owner, string method, Exception ex, string[] info) {
            Trace("handled (" + string.Join(" ", info) + ")", owner, method, ex);
        }

        public static void TraceUnhandledSystemExceptions(object owner, string method, Exception ex) {
            Trace("unhandled", owner, method, ex);
        }

        private static void Trace(string what, object owner, string method, Exception ex) {
            NetTrace.Write("[{0}]::{1} {2} {3}: {4}\n", owner.GetType().Name, method, what, ex.GetType().Name, ex.Message);
        }
    }
}
