/*
 * Windows Forms control that shows update progress in a rich text box and a progress bar. Every
 * message is also appended to a log file, and the bar stays hidden until ResetProgress. Initialize
 * has to run before rtbAdd, which writes to the file Initialize sets. After each visible change
 * the optional updateControl action is invoked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace xUpdate.Framework
{
  public class xUpdateControl : UserControl
  {
    /// <summary>
    /// Invoked after every text or progress change, when set.
    /// </summary>
    public Action updateControl;
    private string logFile { get; set; }

    public xUpdateControl()    {      InitializeComponent();    }

    /// <summary>
    /// Keeps the given path when that file exists and appends to it. Otherwise it drops the path
    /// and creates a new file, named UpdateLog- plus a yyyyMMddHHmmss stamp, in a fixed logs folder
    /// under common application data.
    /// </summary>
    public void Initialize(String logfile_)
    {
      logFile = logfile_;
      progressBar.Visible = false;
      if (!File.Exists(logFile))
      {
        var logpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torsalor", "xEmr", "logs");
        var logname = "UpdateLog-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
        if (!Directory.Exists(logpath)) Directory.CreateDirectory(logpath);
        logFile = Path.Combine(logpath, logname);
        File.WriteAllText(logFile, "** Update Log File:  Created: " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss" + Environment.NewLine));

        rtbAdd("    Log File " + logname + " Created");
      }
    }

    /// <summary>
    /// Writes to the log file before the text box, so the file gets the line even if the box update
    /// throws. error_ colours only this line red; the colour then goes back to ForeColor.
    /// </summary>
    public void rtbAdd(string text_, bool error_ = false)
    {
      File.AppendAllText(logFile, text_ + Environment.NewLine);
      if (error_)
        rtb_progress.SelectionColor = Color.Red;

      rtb_progress.AppendText(text_ + Environment.NewLine);
      rtb_progress.SelectionColor = rtb_progress.ForeColor;
      rtb_progress.ScrollToCaret();

      if (updateControl != null) updateControl();
    }
    public void Clear()
    {
      rtb_progress.Clear();
      if (updateControl != null) updateControl();
    }
    /// <summary>
    /// Shows the bar that Initialize hid.
    /// </summary>
    public void ResetProgress()
    {
      progressBar.Value = 0;
      progressBar.Visible = true;
      if (updateControl != null) updateControl();
    }
    /// <summary>
    /// Sets the bar to progressPercent rather than adding to it. ProgressBar throws
    /// ArgumentOutOfRangeException for values outside Minimum to Maximum, which is 0 to 100 by
    /// default.
    /// </summary>
    public void IncProgress(int progressPercent)
    {
      progressBar.Value = progressPercent;
      progressBar.Refresh();
      if (updateControl != null) updateControl();
    }

    #region Code

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }
    #endregion

    #region Component Designer generated code

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.rtb_progress = new System.Windows.Forms.RichTextBox();
      this.SuspendLayout();
      // 
      // progressBar
      // 
      this.progressBar.Location = new System.Drawing.Point(7, 222);
      this.progressBar.Name = "progressBar";
      this.progressBar.Size = new System.Drawing.Size(886, 23);
      this.progressBar.TabIndex = 26;
      // 
      // rtb_progress
      // 
      this.rtb_progress.Location = new System.Drawing.Point(7, 22);
      this.rtb_progress.Name = "rtb_progress";
      this.rtb_progress.Size = new System.Drawing.Size(886, 194);
      this.rtb_progress.TabIndex = 25;
      this.rtb_progress.Text = "";
      // 
      // xUpdateControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.progressBar);
      this.Controls.Add(this.rtb_progress);
      this.Name = "xUpdateControl";
      this.Size = new System.Drawing.Size(901, 266);
      this.ResumeLayout(false);

    }

    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.RichTextBox rtb_progress;
    #endregion
  }
}
