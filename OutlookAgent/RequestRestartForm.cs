/*
 * Shows a modal prompt asking the user to restart the computer. Only the Restart button sets
 * DialogResult.Yes. Cancel just closes the form, which a ShowDialog caller sees as Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OutlookAgent.Properties;

namespace OutlookAgent
{
  /// <summary>
  /// Form to request user to restart computer.
  /// </summary>
  public class RequestRestartForm : Form
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RequestRestartForm"/> class.
    /// </summary>
    public RequestRestartForm()
    {
      this.BackColor = Color.White;
      this.InitializeComponent();
      this.CenterToScreen();
      // The title is set after InitializeComponent so that it replaces any text applied from the
      // form resources.
      this.Text = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
    }

    /// <summary>
    /// Restart button is clicked.
    /// </summary>
    /// <param name="sender">Button click sender.</param>
    /// <param name="e">Event Args.</param>
    private void BtnRestart_Click(object sender, EventArgs e)
    {
      // The result is set before closing so the caller can tell Restart apart from Cancel.
      DialogResult = DialogResult.Yes;
      this.Close();
    }

    /// <summary>
    /// Cancel button is clicked.
    /// </summary>
    /// <param name="sender">Button click sender.</param>
    /// <param name="e">Event Args.</param>
    private void btnCancel_Click(object sender, EventArgs e)
    {
      this.Close();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(RequestRestartForm));
      this.btnRestart = new Button();
      this.lblHeader = new Label();
      this.lblMessage = new Label();
      this.picRestart = new PictureBox();
      this.btnCancel = new Button();
      ((ISupportInitialize)(this.picRestart)).BeginInit();
      this.SuspendLayout();
      // 
      // btnRestart
      // 
      resources.ApplyResources(this.btnRestart, "btnRestart");
      this.btnRestart.Name = "btnRestart";
      this.btnRestart.BackColor = this.reserveBlueColor;
      this.btnRestart.ForeColor = Color.White;
      this.btnRestart.UseVisualStyleBackColor = false;
      this.btnRestart.Click += new EventHandler(this.BtnRestart_Click);
      // 
      // lblHeader
      // 
      resources.ApplyResources(this.lblHeader, "lblHeader");
      this.lblHeader.Name = "lblHeader";
      // 
      // lblMessage
      // 
      resources.ApplyResources(this.lblMessage, "lblMessage");
      this.lblMessage.Name = "lblMessage";
      // 
      // picRestart
      // 
      this.picRestart.Image = Resources.restart;
      resources.ApplyResources(this.picRestart, "picRestart");
      this.picRestart.Name = "picRestart";
      this.picRestart.TabStop = false;
      // 
      // btnCancel
      // 
      resources.ApplyResources(this.btnCancel, "btnCancel");
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.BackColor = Color.WhiteSmoke;
      this.btnCancel.ForeColor = this.reserveBlueColor;
      this.btnCancel.UseVisualStyleBackColor = false;
      this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
      // 
      // RequestRestartForm
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.picRestart);
      this.Controls.Add(this.lblMessage);
      this.Controls.Add(this.lblHeader);
      this.Controls.Add(this.btnRestart);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "RequestRestartForm";
      ((ISupportInitialize)(this.picRestart)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private IContainer components;
    private Button btnRestart;
    private Label lblHeader;
    private Label lblMessage;
    private PictureBox picRestart;
    /// <summary>
    /// A field initializer runs before the constructor body, so this color is already set when
    /// InitializeComponent assigns it to the buttons.
    /// </summary>
    internal Color reserveBlueColor = QColor.ReserveBlueColor;
    private Button btnCancel;
  }
}
