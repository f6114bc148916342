/*
 * Supplies the product name, version strings, a fixed build label and a fixed product id through
 * static methods. The version comes from the ClickOnce deployment when the application is network
 * deployed, otherwise from the product version; both string formatters go through getVersionInfo.
 */
using System;
using System.Deployment.Application;
using System.Windows.Forms;


namespace Voltaic.Util {
    class BuildInfo {
        public static String getProductName() {
            return Application.ProductName;
        }

        public static Version getVersionInfo() {
            Version version;

            if (ApplicationDeployment.IsNetworkDeployed) {
                ApplicationDeployment current = ApplicationDeployment.CurrentDeployment;
                version = current.CurrentVersion;
            } else {
                // The Version constructor throws if ProductVersion is not a parsable two-to-four
                // part version string.
                version = new Version(Application.ProductVersion);          
            }

            return version;
        }

        public static String getShortVersionString() {
            Version version = getVersionInfo();

            return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
        }

        public static String getFullVersionString() {
            Version version = getVersionInfo();

            return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision + " (Build " + version.Build + ")";
        }

        public static String getBuildLabel() {
            return "Release";
        }

        public static int GetProductId()
        {
            return 1;
        }
    }
}
