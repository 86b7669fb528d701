using System.Windows.Forms;

namespace Solvelin.AIEBrowser
{
    public static class aiefarm
    {
        /// <summary>
        /// True for the function keys F1-F24, which the host passes on to the parent.
        /// </summary>
        public static bool IsKeyPassable(int windowsKeyCode)
        {
            return windowsKeyCode >= (int)Keys.F1 && windowsKeyCode <= (int)Keys.F24;
        }
    }
}
