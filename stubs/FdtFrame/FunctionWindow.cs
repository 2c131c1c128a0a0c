// Stand-in for an FDT frame's window of a DTM function: the frame creates the UI class the DTM names by its ProgId
// (found in the UI assembly by its [ProgId]), hosts it in a WinForms Form and initialises it with the DTM, the function
// and an invoke id; closing the window releases the UI. The UI is WPF: this runs where WPF is present, not under Mono.
namespace FdtFrame
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using uDTM.Core2;

    public static class FunctionWindow
    {
        /// <summary>Shows the UI of a function of the DTM until the user closes its window.</summary>
        public static void Show(IUDtmUIConnector2 dtm, string function, string uiAssemblyPath)
        {
            string progId = dtm.GetDtmInfo().ActivexProgId;
            Type uiType = Assembly.LoadFrom(uiAssemblyPath).GetTypes().First(type => ((ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute)))?.Value == progId);
            var thread = new Thread(() =>
            {
                var ui = (IUDtmActiveXControl)Activator.CreateInstance(uiType);
                using (var form = new Form { Text = progId + " - " + function, Width = 1000, Height = 700 })
                {
                    ((Control)ui).Dock = DockStyle.Fill;
                    form.Controls.Add((Control)ui);
                    form.FormClosed += (sender, e) => ui.Release();
                    ui.Init(dtm, function, Guid.NewGuid().ToString());
                    Application.Run(form);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }
}
