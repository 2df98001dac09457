// Stands in for Outlook as the add-in's host: loads Metadata Assistant's COM add-in and the
// add-in, starts it, asks it for its ribbons and shows them in a window.
using System;
using Microsoft.Office.Core;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            OutlookWindow window = Start();
            System.Windows.Forms.Application.Run(window);
        }

        /// <summary>
        /// Joins Outlook, Metadata Assistant and the add-in, and returns the window.
        /// </summary>
        public static OutlookWindow Start()
        {
            var app = new Microsoft.Office.Interop.Outlook.Application();
            app.COMAddIns.Add(new COMAddIn { ProgId = "MA5OutlookAddIn", Object = new MetadataAssistant.OutlookAddIn() });
            var addIn = new JalveVo.ThisAddIn { Application = app };
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);
            IRibbonExtensibility ribbon = addIn.CreateRibbonExtensibilityObject();
            string composeXml = ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose");
            string explorerXml = ribbon.GetCustomUI("Microsoft.Outlook.Explorer");
            return new OutlookWindow(app, ribbon, composeXml, explorerXml);
        }
    }
}
