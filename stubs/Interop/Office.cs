// Stands in for Office's shared types (Microsoft.Office.Core in office.dll): the ribbon
// interfaces an add-in implements or is handed, and the host's list of loaded COM add-ins.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public class COMAddIn
    {
        public string ProgId { get; set; }
        public object Object { get; set; }
    }

    public class COMAddIns : IEnumerable
    {
        private readonly List<COMAddIn> addIns = new List<COMAddIn>();

        public int Count => addIns.Count;

        public void Add(COMAddIn addIn)
        {
            addIns.Add(addIn);
        }

        public IEnumerator GetEnumerator()
        {
            return addIns.GetEnumerator();
        }
    }
}
