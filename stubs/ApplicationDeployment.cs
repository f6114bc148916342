// Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment, which Mono lacks:
// the program is never network-deployed, so BuildInfo reads the assembly's own version.
using System;

namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidOperationException("Application is not network deployed."); }
        }

        public Version CurrentVersion
        {
            get { return null; }
        }
    }
}
