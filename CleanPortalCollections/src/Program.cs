// The start of the portal clean-up program: shows the PortalCollectionsClean window.
using System;
using System.Windows.Forms;

namespace CleanPortalCollections {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new PortalCollectionsClean());
        }
    }
}
