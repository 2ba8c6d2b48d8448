using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Evvirel
{
    partial class ProgressBarExport
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.Text = "Export progress ...";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.ProgressBarExport_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public bool bAbort;
        public System.Windows.Forms.ProgressBar progressBarEx;
        public Button buttonAbort;
        public Label Item_lb;
    }
}
