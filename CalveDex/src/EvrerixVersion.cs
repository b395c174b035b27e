/*
 * Turns the calling assembly's version into display values: major and minor as one double, the
 * full four-part version text, and a string that combines the two.
 */
using System;
using System.Reflection;

namespace CalveDex
{
    internal sealed class EvrerixVersion
    {

        private EvrerixVersion() { }

        // get service version number
        public static Double ServiceVersionInfo() {
            // version number must be only composed of 2 digits
            // the minor version gives the two decimals: 1 gives .01, 10 gives .10
            Version vAssemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
            Double dtMajorVersion    = Convert.ToDouble(vAssemblyVersion.Major);
            // Minor counts in hundredths, so 2.5 gives 2 + 0.05 = 2.05; a minor of 150 gives 1.5,
            // which the loop below divides to 0.15, giving 2.15.
            Double dtMinorVersion    = Convert.ToDouble(vAssemblyVersion.Minor) / 100;

            while( dtMinorVersion >= 1 ) dtMinorVersion = dtMinorVersion / 10;
            return dtMajorVersion + dtMinorVersion;
        }

        // service file version
        private static String ServiceFileVersion() {
            Version vAssemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
            return vAssemblyVersion.ToString();
        }

        // service build version
        private static Double ServiceBuildNo() {
            Version vAssemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
            Double dtBuildVersion    = Convert.ToDouble(vAssemblyVersion.Build);
            // Revision is divided by 10 until it drops below 1 and is then added to the build, so
            // build 7 with revision 42 gives 7.42.
            Double dtRevisionVersion = Convert.ToDouble(vAssemblyVersion.Revision);

            while( dtRevisionVersion >= 1 ) dtRevisionVersion = dtRevisionVersion / 10;
            return dtBuildVersion + dtRevisionVersion;
        }

        // get service version number
        public static String ServiceVersion( Boolean bFull ) {
            // "F" formats with the current culture, so the decimal separator can be a point or a
            // comma.
            String sVersion = EvrerixVersion.ServiceVersionInfo().ToString("F");
            if( bFull ) sVersion += " (" + EvrerixVersion.ServiceVersionEx() + ")";
            return sVersion;		
        }

        // full version text
        public static String ServiceVersionEx( ) { return EvrerixVersion.ServiceFileVersion(); }   
    }
}
