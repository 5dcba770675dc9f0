/*
 * Shows an exception in a modal dialog: messages of the whole inner-exception chain in the upper
 * box, their stack traces in the lower one, with a Details toggle that grows or shrinks the
 * window.
 */
using System;
using System.Windows.Forms;
using QUANOVAN.Soldario.Util;

namespace QUANOVAN.Soldario.WinForms {
  public partial class ExceptionForm : Form
  {
    public static void ProcessException(Exception pException)
    {
      ProcessException(pException, false, true);
    }

    public static void ProcessException(Exception pException, bool pExitEnabled, bool pContinueEnabled)
    {
      // Timeout errors are dropped silently and no dialog appears.
      if (pException is GeneralException && ((GeneralException)pException).Code == GeneralExceptionCode.TimeoutExceded)
        return;

      using (var form = new ExceptionForm(pException, pExitEnabled, pContinueEnabled))
        form.ShowDialog();
    }
    
    private bool mDetailMode;
    private int mHeightMax;

    private ExceptionForm(Exception pException, bool pExitEnabled, bool pContinueEnabled) {
      InitializeComponent();
			
			string vMessage = pException.Message;
			string vDetail = pException.StackTrace;
			// For an outer message "A" with inner "B" the text becomes "A\r\nB"; stack traces are
			// separated by blank lines.
			for (Exception vInner = pException.InnerException; vInner != null; vInner = vInner.InnerException)
			{
        vMessage += "\r\n" + vInner.Message;
        vDetail += "\r\n\r\n" + vInner.StackTrace;
      }
			_MessageTextBox.Text = vMessage;
      _DetailsTextBox.Text = vDetail;

      _ExitButton.Enabled = pExitEnabled;
      _ContinueButton.Enabled = pContinueEnabled;

			mHeightMax = Height;
			mDetailMode = false;
			UpdateForm();
		}


    /// <summary>
    /// Collapsed height is splitter distance plus 32 (148 + 32 = 180 with the designer values);
    /// expanded height is at least 150 more, or the height last remembered if larger.
    /// </summary>
    private void UpdateForm() {
      if (mDetailMode)
        Height = Math.Max(mHeightMax, _SplitContainer.SplitterDistance + 32 + 150);
      else
        Height = _SplitContainer.SplitterDistance + 32;
		}

    private void Form_Shown(object sender, EventArgs e) {
      if (_ContinueButton.Enabled) _ContinueButton.Focus();
      else if (_ExitButton.Enabled) _ExitButton.Focus();
    }

    private void _DetailsButton_Click(object sender, EventArgs e) {
      if (WindowState == FormWindowState.Normal) {
        // Leaving detail mode saves the current height, so reopening details restores any resize
        // the user made.
        if (mDetailMode)
					mHeightMax = Height;
        mDetailMode = !mDetailMode;
				UpdateForm();
      }
    }

    private void _ContinueButton_Click(object sender, EventArgs e) {
      DialogResult = DialogResult.OK;
    }
    
    private void _ExitButton_Click(object sender, EventArgs e) {
			Application.Exit();
		}
  }
}
