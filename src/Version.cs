/*
 * Reads version metadata once, in a static constructor, from the assembly that contains
 * CscsmpClient, and exposes it through instance properties, so every instance returns the same
 * values. The build date is taken from the file version's LegalTrademarks field, parsed in
 * "yyyy/MM/dd HH:mm" form and reformatted. A parse failure logs a warning and leaves "unknown".
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core
{
    class Version
    {
        internal static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        internal static string _AssemblyVersion = @"-";
        internal static string _FileVersion = @"-";
        internal static string _BuildDate = @"-";
        /// <summary>
        /// The fields start as "-". Only the date parsing below is inside the try, so an exception
        /// from the assembly or file-version lookups leaves the static constructor.
        /// </summary>
        static Version()
        {
            _AssemblyVersion = @"-";
            _FileVersion = @"-";
            _BuildDate = @"-";
            Assembly LocalAssembly = Assembly.GetAssembly(typeof(CscsmpClient));
            _AssemblyVersion = LocalAssembly.GetName().Version.ToString();
            string LocalAssemblyPath = LocalAssembly.Location;
            FileVersionInfo LocalAssemblyFileVersion = FileVersionInfo.GetVersionInfo(LocalAssemblyPath);
            _FileVersion = LocalAssemblyFileVersion.FileVersion.ToString();
            try
            {
                // The parse uses the invariant culture. A null LegalTrademarks, or text in any
                // other format, throws and reaches the catch. The output format has no provider,
                // so the month abbreviation follows the current culture.
                DateTime localTimestamp = DateTime.ParseExact(LocalAssemblyFileVersion.LegalTrademarks, @"yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                _BuildDate = localTimestamp.ToString("MMM dd yyyy HH:mm:ss");
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnException("Unable to get LegalTrademarks/Build Date from the assembly", ex);
                }
                _BuildDate = "unknown";
            }
        }
        /// <summary>
        /// Assembly version
        /// </summary>
        public string AssemblyVersion 
        { 
            get 
            { 
                return _AssemblyVersion; 
            } 
        }
        /// <summary>
        /// Assembly file version
        /// </summary>
        public string AssemblyFileVersion 
        { 
            get 
            { 
                return _FileVersion; 
            } 
        }
        /// <summary>
        /// Assembly build date
        /// </summary>
        public string AssemblyBuildDate 
        { 
            get 
            { 
                return _BuildDate; 
            } 
        }
    }
}
