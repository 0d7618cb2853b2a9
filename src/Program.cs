/*
 * Sets up visual styles and DPI awareness and the appearance and extras state. It builds the
 * PairContext while a loading screen shows its stages, then runs the message loop on that context
 * and disposes it when the loop ends.
 */
using System;
using System.Windows.Forms;

namespace ZalveRia {
internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Native.SetProcessDPIAware();
        Appearance.Initialize();
        CozyExtras.Initialize();
        PairContext pair;
        using (LoadingScreen loading = new LoadingScreen()) {
            loading.Show();
            pair = new PairContext(loading.Stage);
            loading.Close();
        }
        using (pair) {
            Application.Run(pair);
        }
    }
}
}
