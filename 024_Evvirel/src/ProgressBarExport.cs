/*
 * Updates the export progress form one item at a time and reports whether Abort was clicked.
 */
using System;
using System.Windows.Forms;

namespace Evvirel
{
    public partial class ProgressBarExport: Form
    {
        public ProgressBarExport()
        {
            InitializeComponent();
        }

        private void ProgressBarExport_Shown(object sender, EventArgs e)
        {
        }

        public bool PerformStep(string item)
        {


            this.Item_lb.Text = item;

            progressBarEx.PerformStep();
            // Pumps window messages so the Abort click can set bAbort while the export runs on
            // this thread.
            Application.DoEvents();

            return bAbort;
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            bAbort = true;
        }

        private void Item_lb_Click(object sender, EventArgs e)
        {

        }
    }
}
