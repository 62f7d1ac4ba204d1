/*
 * Firmware download progress dialog: the constructor fixes the bar range to 0..100,
 * FirmUpDlg_Create raises the window, and FirmUpDlg_SetParsent moves the bar and the percent
 * label.
 */
using System.Windows.Forms;

namespace CALMELIO
{
	public partial class FirmVerUp : Form
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public FirmVerUp()
		{
		    InitializeComponent();
		    progressBar1.Minimum = 0;
		    progressBar1.Maximum = 100;
		    progressBar1.Value = 0;
		}

	    /// <summary>
	    /// Create
	    /// </summary>
	    public void FirmUpDlg_Create()
	    {
            this.BringToFront();
            this.Invalidate();
	    }

		public void FirmUpDlg_Destroy()
		{
		}


		/// <summary>
		/// Set parsent
		/// </summary>
		/// <param name="nPar">Percent</param>
		/// <returns>Nomal=true, Error=false</returns>
		public bool FirmUpDlg_SetParsent(int nPar)
		{
			if(0 <= nPar && nPar <= 100)
			{
		        progressBar1.Value = nPar;
			    if(nPar == 100)
			    {
			        // The bar fills at 100 while the label stops at 99%.
			        nPar = 99;
			    }
				label2.Text = string.Format("{0}%", nPar.ToString());
				// Repaints at once instead of waiting for the next paint cycle.
				progressBar1.Refresh();
				label2.Refresh();
				label1.Refresh();
				
				return true;
			}
			// An out-of-range value changes nothing.
			return false;
		}
	}
}
