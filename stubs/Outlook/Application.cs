// Stand-in for Outlook's COM automation object (Microsoft.Office.Interop.Outlook.Application).
// Outlook is the host program and is not rebuilt: there is no Outlook running on this machine,
// so there is nothing for Quit to close.
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public void Quit()
        {
        }
    }
}
