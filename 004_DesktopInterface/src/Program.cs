/*
 * Entry point: marks the main thread as a single-threaded apartment, as desktop UI toolkits need,
 * then builds the Ui and runs it.
 */
using System;
using System.Windows;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using NLog;
using System.Runtime;
using Castle.Windsor;
using Castle.Windsor.Installer;
using DesktopInterface.BillingCodes;

namespace DesktopInterface
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var ui = new Ui();
            ui.Run();
        }
    }
}
