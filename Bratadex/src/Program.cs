/*
 * Runs MainForm's message loop on a single-threaded apartment thread until the form closes.
 */
using System.Windows.Forms;

namespace Bratadex;

internal static class Program
{
    [STAThread]
    static void Main() => Application.Run(new MainForm());
}
