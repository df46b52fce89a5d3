/*
 * Holds one queued call as a target object, a method name and an argument array, all fixed at
 * construction, and renders it as text for trace lines. Args may be null, which is shown as zero
 * arguments.
 */
using System;
using System.Globalization;
using System.Text;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    internal class MethodCallInfo
    {
        internal readonly object Obj;
        internal readonly string MethodName;
        internal readonly object[] Args;

        /// <summary>
        /// Constructor for the MethodCallInfo class.
        /// </summary>
        internal MethodCallInfo(object obj, string name, object[] args)
        {
            Obj = obj;
            MethodName = name;
            Args = args;
        }
        
        /// <summary>
        /// Example: MethodName Stop, an Obj printing as X and Args {1, null} give: Method 'Stop' on
        /// Object 'X' with 2 Arguments: '1','(null)'.
        /// </summary>
        public override string ToString()
        {
            return string.Format( CultureInfo.CurrentCulture,
                                  "Method '{0}' on Object '{1}' with {2} Arguments: {3}",
                                  MethodName,Obj,Args == null ? 0 : Args.Length,
                                  ArgsToString(Args));
        }

        /// <summary>
        /// Quotes each argument and separates them with commas, so a null or empty array yields an
        /// empty string.
        /// </summary>
        private static string ArgsToString(object[] args)
        {
            var sb = new StringBuilder();
            if (args != null)
            {
                for (int i = 0, j = args.Length; i < j; i++)
                {
                    Object arg = args[i];
                    sb.Append("'");
                    sb.Append(arg == null ? "(null)" : arg);
                    if ((i+1) == j) {
                        sb.Append("'");
                    }
                    else {
                        sb.Append("',");
                    }
                }
            }
            return sb.ToString();
        }
    }
}
