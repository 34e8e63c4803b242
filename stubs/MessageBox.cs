// Stand-in for WPF's MessageBox (WPF doesn't run here): the text goes to the console, and Show returns.

namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string text) => Console.WriteLine("[message box] " + text);
    }
}
