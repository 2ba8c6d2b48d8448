using System;
using System.Windows.Forms;

namespace Evvirel
{
	/// <summary>
	/// The form does no work itself. The caller runs its loop on the UI thread and calls
	/// PerformStep, MakeItEmpty or PutMassage, and the DoEvents in each is what lets an Abort click
	/// reach bAbort.
	/// </summary>
	public class ProgressBarClashes : Form
	{
		/// <summary>
		/// flag to abort the import
		/// </summary>
		public bool bAbort = false; // flag to abort the import

		/// <summary>
		/// private variable for the contols. Needed for Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// progress bar object
		/// </summary>
		public System.Windows.Forms.ProgressBar progressBarEx;
		/// <summary>
		/// Abort button object
		/// </summary>
		public System.Windows.Forms.Button buttonAbort;
		/// <summary>
		/// Import item description object.
		/// Tells the user what we are working on.
		/// </summary>
		public System.Windows.Forms.Label Item_lb;

		/// <summary>
		/// class constructor
		/// </summary>
		public ProgressBarClashes()
		{
			// initialize the data controls on the form
			InitializeComponent();
		}

		/// <summary>
		/// This method is called when the progress form is displayed.
		/// Nothing to do at this time.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProgressBarExport_Shown(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Update the item description text and perform the progress
		/// step. Also call application.DoEvents so we get updated
		/// and other events are processed (like Windows selection)
		/// </summary>
		/// <param name="item">item description to show</param>
		public void PerformStep(string item)
		{
			Item_lb.Text = item;
			progressBarEx.PerformStep();
			// Without DoEvents the label and bar would not repaint and the Abort click would not
			// be handled until the caller's loop ends. Any other queued window message can also
			// run here.
			Application.DoEvents();
		}

		/// <summary>
		/// Resets the bar to zero but keeps Maximum and Step, so the same window can show a further
		/// pass.
		/// </summary>
		public void MakeItEmpty(string item)
		{
			Item_lb.Text = item;
			progressBarEx.Value = 0;
			Application.DoEvents();
		}
		/// <summary>
		/// update the item description text.
		/// </summary>
		/// <param name="item">item description to show</param>
		public void PutMassage(string item)
		{
			Item_lb.Text = item;
			Application.DoEvents();
		}

		/// <summary>
		/// Set the bAbort flag to ensure we abort the user request
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonAbort_Click(object sender,
			EventArgs e)
		{
			// Only raises the flag. The running loop must check bAbort and stop itself, and
			// nothing on this form sets it back to false.
			bAbort = true;
		}

		private void Item_lb_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// This dispose method was added by the Component Designer.
		/// Needs the Components member variable.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Owned components are released only on an explicit Dispose, not when called from the
			// finalizer.
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
		#pragma warning disable CS8602 // Dereference of a possibly null reference.
		#pragma warning disable CS8603 // Possible null reference return.
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.progressBarEx = new System.Windows.Forms.ProgressBar();
			this.buttonAbort = new System.Windows.Forms.Button();
			this.Item_lb = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBarEx
			// 
			this.progressBarEx.Location = new System.Drawing.Point(12, 12);
			this.progressBarEx.Name = "progressBarEx";
			this.progressBarEx.Size = new System.Drawing.Size(340, 23);
			this.progressBarEx.Step = 1;
			this.progressBarEx.TabIndex = 0;
			// 
			// buttonAbort
			// 
			this.buttonAbort.Location = new System.Drawing.Point(277, 71);
			this.buttonAbort.Name = "buttonAbort";
			this.buttonAbort.Size = new System.Drawing.Size(75, 23);
			this.buttonAbort.TabIndex = 1;
			this.buttonAbort.Text = "Abort";
			this.buttonAbort.UseVisualStyleBackColor = true;
			this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
			// 
			// Item_lb
			// 
			this.Item_lb.AutoSize = true;
			this.Item_lb.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
			this.Item_lb.Location = new System.Drawing.Point(12, 51);
			this.Item_lb.Name = "Item_lb";
			this.Item_lb.Size = new System.Drawing.Size(30, 13);
			this.Item_lb.TabIndex = 2;
			this.Item_lb.Text = "Item:";
			this.Item_lb.Click += new System.EventHandler(this.Item_lb_Click);
			// 
			// ProgressBarExport
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(362, 106);
			this.ControlBox = false;
			this.Controls.Add(this.Item_lb);
			this.Controls.Add(this.buttonAbort);
			this.Controls.Add(this.progressBarEx);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProgressBarExport";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Import progress ...";
			this.TopMost = true;
			this.Shown += new System.EventHandler(this.ProgressBarExport_Shown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
		#pragma warning restore CS8602 // Dereference of a possibly null reference.
		#pragma warning restore CS8603 // Possible null reference return.
		#endregion
	}
}
