using System.ServiceProcess;
using System.ComponentModel;
using System.Timers;

namespace OMWatcher
{
    partial class OMWacther_Service
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Timers.Timer OMWTimer;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.OMWTimer = new System.Timers.Timer();

            //Setting the OTimer Properties
            ((System.ComponentModel.ISupportInitialize)(this.OMWTimer)).BeginInit();
            this.OMWTimer.Enabled = true;
            this.OMWTimer.Interval = 60000;
            this.OMWTimer.Elapsed += new ElapsedEventHandler(this.OMWTimer_Elapsed);
            ((System.ComponentModel.ISupportInitialize)(this.OMWTimer)).EndInit();
            this.ServiceName = "OMWatcher";

        }

        #endregion
    }
}
