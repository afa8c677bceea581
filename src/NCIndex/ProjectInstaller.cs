/*
 * Service installer found via RunInstaller(true); its settings live in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace NCIndex
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
