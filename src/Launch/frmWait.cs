using System.ComponentModel;
using System.Windows.Forms;

namespace Launch
{
	/// <summary>
	/// Zusammenfassung für frmWait.
	/// </summary>
	public partial class frmWait : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Main shows this form topmost while the data files are copied and attached; it holds no
		/// logic of its own, so closing it does not stop that work.
		/// </summary>
		public frmWait()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

	}
}
