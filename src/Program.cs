/*
 * Runs Form1 on a single-threaded apartment Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace DorreTor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
