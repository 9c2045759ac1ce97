using System;
using System.Linq;
using System.Windows.Forms;
namespace UPG.Tests
{
    /// <summary>Closes the windows a test left open, the chart windows before the main ones.</summary>
    public abstract class UiTest : IDisposable
    {
        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToArray()) form.Close();
        }
    }
}
