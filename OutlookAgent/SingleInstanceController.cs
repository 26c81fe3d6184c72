using System.Linq;
using Microsoft.VisualBasic.ApplicationServices;

namespace OutlookAgent
{
  /// <summary>
  /// Uses Microsoft.VisualBasic.ApplicationServices to ensure single instance.
  /// </summary>
  public class SingleInstanceController : WindowsFormsApplicationBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="SingleInstanceController"/> class.
    /// Always enforce IsSingleInstance = true.
    /// </summary>
    public SingleInstanceController() => IsSingleInstance = true;

    /// <summary>
    /// Starts application wizard.
    /// </summary>
    /// <param name="eventArgs">StartupEventArgs.</param>
    /// <returns>True if applicaiton wizard was launched.</returns>
    protected override bool OnStartup(StartupEventArgs eventArgs)
    {
      // CommandLine excludes the executable name, so the form receives only this first instance's
      // arguments.
      this.MainForm = new AgentWizardForm(eventArgs.CommandLine.ToArray());
      return true;
    }

    /// <summary>
    /// Override OnStartupNextInstance to focus on running app.
    /// </summary>
    /// <param name="eventArgs"><see cref="StartupNextInstanceEventArgs"/>.</param>
    protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
    {
      // A second launch opens no new form. Its arguments arrive here, and the first open form is
      // only brought to the front.
      base.OnStartupNextInstance(eventArgs);
      if (System.Windows.Forms.Application.OpenForms.Count > 0)
      {
        // Focus on running application.
        var focusForm = System.Windows.Forms.Application.OpenForms[0];
        focusForm.Activate();
      }
    }
  }
}
