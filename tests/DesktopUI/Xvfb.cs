// Test helper: Windows Forms under Mono needs an X display. With DISPLAY unset, the screens' tests
// start their own Xvfb (it picks a free display number) and point DISPLAY at it before the first
// control is made; .ci/run gives all of them one display (xvfb-run).
using System;
using System.Diagnostics;
using Xunit;

namespace DesktopUI.Tests
{
    public sealed class Xvfb : IDisposable
    {
        private readonly Process m_server;

        public Xvfb()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                return;
            m_server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1280x1024x24")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + m_server.StandardOutput.ReadLine().Trim());
        }

        public void Dispose()
        {
            if (m_server == null)
                return;
            m_server.Kill();
            m_server.WaitForExit();
        }
    }

    [CollectionDefinition("X display")]
    public class XDisplay : ICollectionFixture<Xvfb>
    {
    }
}
