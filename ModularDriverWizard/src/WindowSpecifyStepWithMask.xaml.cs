/*
 * Edits one interrupt-related sequence step in a dialog. The constructor stamps the step type onto
 * the passed-in SequenceStep, loads its fields into the controls, then wires change handlers. Each
 * handler copies one control's value back into m_step and calls UpdateDescriptiveText, so the
 * pseudo-code line tracks the step as it is edited. AccessType_Changed and UpdateMaskGui decide
 * which inputs are enabled, and OK checks only the enabled inputs before handing the step to the
 * wizard window's AddStep. The wizard window is re-enabled on OK, Cancel and closing, and a small
 * help class opens the compiled help file at a topic picked from the dialog title.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace ModularDriverWizard
{
    /// <summary>
    /// Interaction logic for WindowSpecifyStepWithMask.xaml
    /// </summary>
    public partial class WindowSpecifyStepWithMask : Window
    {
        public WindowSpecifyStepWithMask(Window1 wizWindow, StepType stepType, SequenceStep step)
        {
            m_step = step;
            m_step.StepType = stepType;
            m_wizWindow = wizWindow;
            InitializeComponent();

            // Only these three step types get a title. Any other type keeps the title from the
            // XAML, and then the help button matches no topic.
            switch (stepType)
            {
                case StepType.InterruptDetect:
                    Title = "Specify Interrupt Detect Step";
                    break;
                case StepType.InterruptQuisce:
                    Title = "Specify Interrupt Remove Step";
                    break;
                case StepType.FailSafe:
                    Title = "Specify Interrupt Disable Step";
                    break;
            }

            // Set initial state of the GUI to the passed-in step specification
            if (m_step.AccessType == SequenceStepAccessType.Read) lbAccessType.SelectedIndex = 0;
            if (m_step.AccessType == SequenceStepAccessType.Compare) lbAccessType.SelectedIndex = 1;
            if (m_step.AccessType == SequenceStepAccessType.Write) lbAccessType.SelectedIndex = 2;
            if (m_step.AccessType == SequenceStepAccessType.NotEqualsCompare) lbAccessType.SelectedIndex = 3;
            if (m_step.AccessType == SequenceStepAccessType.MaskedRW) lbAccessType.SelectedIndex = 4;
            AccessType_Changed(null, null);     // Should cause anything dependant on access type to be updated.
            // A width other than 8, 16 or 32 leaves the list's selection as it was.
            if (m_step.DataWidth == 8) lbDataWidth.SelectedIndex = 0;
            if (m_step.DataWidth == 16) lbDataWidth.SelectedIndex = 1;
            if (m_step.DataWidth == 32) lbDataWidth.SelectedIndex = 2;
            // The BAR number is used directly as the list index, and Bar_Changed stores the index
            // back the same way.
            lbBar.SelectedIndex = m_step.BarNum;
            maskedtbSpaceOffset.Text = m_step.ByteOffset;
            maskedtbWriteCompareValue.Text = m_step.WriteCompareValue;
            cbUseStaticMask.IsChecked = m_step.UseStaticMask;
            maskedtbMask.Text = m_step.StaticMask;
            cbInvertMask.IsChecked = m_step.InvertMask;
            lbDynMaskBar.SelectedIndex = m_step.DynamicMaskBarNum;
            maskedtbDynMaskOffset.Text = m_step.DynamicMaskOffset;

            // These handlers are attached only after the initial values are loaded, so filling the
            // controls from the step does not fire them or write the values back.
            cbUseStaticMask.Checked += new RoutedEventHandler(cbUseStaticMask_Checked);
            cbUseStaticMask.Unchecked += new RoutedEventHandler(cbUseStaticMask_Checked);
            lbAccessType.SelectionChanged += new SelectionChangedEventHandler(AccessType_Changed);
            lbBar.SelectionChanged += new SelectionChangedEventHandler(Bar_Changed);
            lbDynMaskBar.SelectionChanged += new SelectionChangedEventHandler(lbDynMaskBar_Changed);
            // Needed again because the AccessType_Changed call above ran before the width, BAR and
            // offset were loaded into the controls.
            UpdateDescriptiveText();
        }


        // Utility to provide a string representation of a BAR Number.
        //
        private string BarNumToString(int barNum)
        {
            // Numbers 0 to 5 print as BAR0 to BAR5, and 6 or higher prints CFG. A negative index
            // such as -1 prints BAR-1.
            if (barNum <= 5) return String.Format("BAR{0:D}", barNum);
            return "CFG";
        }

        #region Update Descriptive Text

        // Whenever Address space related fields are changed, the textual description of what the step
        //  will do needs to be updated.
        //
        private void UpdateDescriptiveText()
        {
            // Builds the text only from m_step, never from the controls, so every handler must
            // store its value in the step before calling this.
            int dataWidthBits = m_step.DataWidth;

            switch (m_step.AccessType)
            {
	        case SequenceStepAccessType.Read:
                    // For example, width 32, BarNum 2 and offset "0x10" give "Read32 BAR2:0x10".
                    tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset);
                    break;
                case SequenceStepAccessType.Compare:
                    // With a static mask the mask text is shown as typed. Otherwise the dynamic
                    // mask is shown as the BAR and offset it would be read from, and it is negated
                    // when InvertMask is set.
                    if (m_step.UseStaticMask)
                    {
                        tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2} EQUALS? ( {3} & StaticMask {4} )", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, m_step.StaticMask);
                    }
                    else
                    {
                        if (m_step.InvertMask)
                        {
                            tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2} EQUALS? {3} & ~(DynamicMask @ {4}:{5}))", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                        else
                        {
                            tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2} EQUALS? {3} & (DynamicMask @ {4}:{5})", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                    }
                    break;
                case SequenceStepAccessType.Write:
                    tbPseudoCode.Text = String.Format("Write{0:D} {1} to {2}:{3}", dataWidthBits, m_step.WriteCompareValue, BarNumToString(m_step.BarNum), m_step.ByteOffset);
                    break;
                case SequenceStepAccessType.MaskedRW:
                    if (m_step.UseStaticMask)
                    {
                        // Arguments 1 and 2 appear twice so the read and write addresses print the
                        // same. A static-mask MaskedRW line does not show the write/compare value.
                        tbPseudoCode.Text = String.Format("Set x = Read{0:D} {1}:{2} then Write x & StaticMask {3} to {1}:{2}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.StaticMask);
                    }
                    else
                    {
                        if (m_step.InvertMask)
                        {
                            tbPseudoCode.Text = String.Format("Set x = Read{0:D} {1}:{2}; then Write (x & ~(DynamicMask @ {4}:{5}) to {1}:{2}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                        else
                        {
                            tbPseudoCode.Text = String.Format("Set x = Read{0:D} {1}:{2}; then Write (x & (DynamicMask @ {4}:{5}) to {1}:{2}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                    }
                    break;
                case SequenceStepAccessType.NotEqualsCompare:
                    if (m_step.UseStaticMask)
                    {
                        tbPseudoCode.Text = string.Format("Read{0:D} {1}:{2} NOTEQUALS? ({3} & {4}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, m_step.StaticMask);
                    }
                    else
                    {
                        if (m_step.InvertMask)
                        {
                            tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2} NOTEQUALS? ({3} & ~(DynamicMask @ {4}:{5})", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                        else
                        {
                            tbPseudoCode.Text = String.Format("Read{0:D} {1}:{2} NOTEQUALS? ({3} & DynamicMask @ {4}:{5}", dataWidthBits, BarNumToString(m_step.BarNum), m_step.ByteOffset, m_step.WriteCompareValue, BarNumToString(m_step.DynamicMaskBarNum), m_step.DynamicMaskOffset);
                        }
                    }
                    break;
	        // Any other access type leaves the previous pseudo-code text in place.
	        default:
                    break;
            }
        }
        #endregion Update Decriptive Text


        // When Access Type changes, the GUI goes through a large number of operations.
        //
        private void AccessType_Changed(object sender, RoutedEventArgs e)
        {
            // Set enables on all components to reflect new access type
            UInt32 accessType = (UInt32)lbAccessType.SelectedIndex;
            // Enabled by default so only Read and MaskedRW have to turn it off. The OK handler
            // later uses these enabled flags to decide which fields are required.
            maskedtbWriteCompareValue.IsEnabled = true;
            // The cast assumes the enum's numeric values match the list positions used in the
            // constructor: Read 0, Compare 1, Write 2, NotEqualsCompare 3, MaskedRW 4.
            switch ((SequenceStepAccessType)accessType)
            {
            case SequenceStepAccessType.Read:
                maskedtbMask.IsEnabled = false;
                maskedtbWriteCompareValue.IsEnabled = false;
                gbIntMaskContainer.IsEnabled = false;
                break;

            case SequenceStepAccessType.Compare:
                maskedtbMask.IsEnabled = true;
                gbIntMaskContainer.IsEnabled = true;
                break;

            case SequenceStepAccessType.Write:
                maskedtbMask.IsEnabled = false;
                gbIntMaskContainer.IsEnabled = false;

                break;

            case SequenceStepAccessType.MaskedRW:
                maskedtbMask.IsEnabled = true;
                gbIntMaskContainer.IsEnabled = true;
                maskedtbWriteCompareValue.IsEnabled = false;
                break;

            case SequenceStepAccessType.NotEqualsCompare:
                maskedtbMask.IsEnabled = true;
                gbIntMaskContainer.IsEnabled = true;
                break;
            }
            // Stored after the enables are set, so UpdateMaskGui and the pseudo-code text both see
            // the new type.
            m_step.AccessType = (SequenceStepAccessType)accessType;

            UpdateMaskGui();
            UpdateDescriptiveText();
        }


        // When Static/Dynamic mask changes, enable/disable the appopriate groups.
        //
        private void UpdateMaskGui()
        {
            // When the container is disabled nothing here changes. In WPF a disabled parent
            // already disables the groups inside it.
            if(this.gbIntMaskContainer.IsEnabled)
            {
                this.gbIntMaskGeneral.IsEnabled = true;
                if (m_step.UseStaticMask)
                {
                    this.gbStaticMask.IsEnabled = true;
                    this.gbDynamicMask.IsEnabled = false;
                }
                else
                {
                    this.gbStaticMask.IsEnabled = false;
                    this.gbDynamicMask.IsEnabled = true;
                }
            }
        }


        // Handlers for user interaction with the GUI.
        //
        private void btnStepCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel does not undo values the change handlers already stored in m_step. It only
            // re-enables the wizard window and closes.
            m_wizWindow.IsEnabled = true;
            this.Close();
        }

        private void btnStepOK_Click(object sender, RoutedEventArgs e)
        {
            // Only emptiness is checked. The first empty required field stops OK with a message
            // and leaves the dialog open.
            if (this.maskedtbSpaceOffset.Text.Length < 1)
            {
                MessageBox.Show("You must specify a valid Address Space offset.");
                return;
            }
            // Required only while enabled, so Read and MaskedRW steps may leave this box blank.
            if (maskedtbWriteCompareValue.IsEnabled)
            {
                if (maskedtbWriteCompareValue.Text.Length < 1)
                {
                    MessageBox.Show("For Writes and Compares, you must specify a valid Write or Compare Value.");
                    return;
                }
            }
            if (this.maskedtbMask.IsEnabled)
            {
                if (this.maskedtbMask.Text.Length < 1)
                {
                    MessageBox.Show("For operations that use a mask, you must specify a valid mask value.");
                    return;
                }
            }
            m_wizWindow.IsEnabled = true;
            // AddStep is reached only after every required field has passed the checks above.
            m_wizWindow.AddStep(m_step);
            this.Close();
        }

        private void WindowStep_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on any close, so the wizard window is usable again however this dialog ends.
            m_wizWindow.IsEnabled = true;
            m_wizWindow.Focus();
        }


        /////////////////////////// THIS IS A TEMPORARY HACK ///////////////////
        ///
        private void Repaint()
        {
            // Hiding and then showing the window again makes it redraw after the message box.
            this.Visibility = Visibility.Hidden;
            this.Visibility = Visibility.Visible;
        }
        ///
        ///////////////////////////////////////////////////////////////////////

        // Static vs. Dynamic mask
        //
        private void cbUseStaticMask_Checked(object sender, RoutedEventArgs e)
        {
            // Until our hardware can do a dynamic mask operation, don't even give the user the 
            //  illusion that it's an option.
            //
            if (cbUseStaticMask.IsChecked == true)
            {
                // Checked is OK.
                m_step.UseStaticMask = true;

                gbStaticMask.IsEnabled = true;
                maskedtbMask.IsEnabled = true;

                gbDynamicMask.IsEnabled = false;
                lbDynMaskBar.IsEnabled = false;
                maskedtbDynMaskOffset.IsEnabled = false;
            }
            else
            {
                // Bounce unchecking of Static and forcing on of Dynamic
                System.Windows.Forms.MessageBox.Show("At this time, only Static Mask capability is supported");
                // The window is redrawn before the box is re-checked.
                Repaint();
                // Re-checking fires Checked, which runs this handler again through the checked
                // branch. The outer call then continues with the updates below, so the text is
                // refreshed twice.
                cbUseStaticMask.IsChecked = true;
            }
            UpdateMaskGui();
            UpdateDescriptiveText();
        }

        private void Bar_Changed(object sender, RoutedEventArgs e)
        {
            // A SelectedIndex of -1, meaning nothing is selected, would be stored as is.
            m_step.BarNum = lbBar.SelectedIndex;
            UpdateDescriptiveText(); 
        }


        // When anything in the address space descriptor changes, the useful data (if any)
        //  is extracted from the GUI and we update the textual description of the
        //  space being accessed.
        //
        private void lbDataWidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index picks the width by shifting: 0 gives 8, 1 gives 16 and 2 gives 32.
            m_step.DataWidth = (0x08 << lbDataWidth.SelectedIndex);
            UpdateDescriptiveText();
        }

        private void SpaceOffset_Changed(object sender, RoutedEventArgs e) 
        {
            // The offset is kept as the raw box text, not parsed into a number.
            m_step.ByteOffset = this.maskedtbSpaceOffset.Text;
            UpdateDescriptiveText(); 
        }

        private void StaticMask_Changed(object sender, RoutedEventArgs e)
        {
            m_step.StaticMask = this.maskedtbMask.Text;
            UpdateDescriptiveText();
        }

        private void WriteCompareValue_Changed(object sender, RoutedEventArgs e)
        {
            m_step.WriteCompareValue = this.maskedtbWriteCompareValue.Text;
            UpdateDescriptiveText();
        }

        // Dynamic Mask related GUI functions
        //   NOT BEING USED BECAUSE HARDWARE CANNOT SUPPORT THEM
        //
        private void lbDynMaskBar_Changed(object sender, RoutedEventArgs e) 
        {
            // This index becomes a BAR name through BarNumToString, the same way as the main BAR
            // list.
            m_step.DynamicMaskBarNum = lbDynMaskBar.SelectedIndex;
            UpdateDescriptiveText();
        }
        private void DynMaskOffset_Changed(object sender, RoutedEventArgs e)
        {
            m_step.DynamicMaskOffset = this.maskedtbDynMaskOffset.Text;
            UpdateDescriptiveText();
        }
        private void cbInvertMask_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the box state rather than assuming it is checked, which lets the Unchecked
            // handler below reuse this method unchanged.
            m_step.InvertMask = (cbInvertMask.IsChecked==true);
            UpdateMaskGui();
            UpdateDescriptiveText();
        }
        private void cbInvertMask_Unchecked(object sender, RoutedEventArgs e)
        {
            cbInvertMask_Checked(sender, e);
        }

        private void btnStepHelp_Click(object sender, RoutedEventArgs e)
        {
            // No WinForms parent exists in a WPF window, so ShowHelp receives null.
            System.Windows.Forms.Control parentWindow = null;   // passes a null parent to help.
            WizardHelp help = new WizardHelp();

            // The topic is chosen by matching words in the title set by the constructor. Detect is
            // tested first, then Remove, then Disable, and a title with none of them opens no
            // help.
            if (Title.ToUpper().IndexOf("DETECT") >= 0)
            {
                help.ShowHelp(parentWindow, @"Specify%20Interrupt%20Detect%20Step.htm");
            }
            else if (Title.ToUpper().IndexOf("REMOVE") >= 0)
            {
                help.ShowHelp(parentWindow, @"Specify%20Interrupt%20Remove%20Step.htm");
            }
            else if (Title.ToUpper().IndexOf("DISABLE") >= 0)
            {
                help.ShowHelp(parentWindow, @"Specify%20Interrupt%20Disable%20Step.htm");
            }

        }
        #region DataMembers
        Window1 m_wizWindow;
        private SequenceStep m_step;
        #endregion
    }


    #region class to implement Help
    //
    // The help install path is read from "CommonOsAbstractions.IoRegistry", the full pathname to the
    // help docs is built from it, and hh.exe is started with that pathname and the topic to bring up
    // the appropriate help page.
    //
    class WizardHelp
    {
        /// <summary>
        /// Refreshed from the registry on every ShowHelp call rather than cached.
        /// </summary>
        private string m_helpPath;

        public void ShowHelp(System.Windows.Forms.Control control, string topic)
        {
            // In order to make sure the help install dir is pointing at the one that the standard GUI uses, we force it to always come
            //  from the registry, rather than being relative to some temporary path that the Modular Driver Wizard might be in.
            //
            m_helpPath = Connectivity.CommonOsAbstractions.IoRegistry.DorbelioInstallDir;

            // The file name is joined to the install directory with Path.Combine, which adds a
            // separator if needed.
            String fileName = "ModularDriverWizard.chm";
            String fullPathname = System.IO.Path.Combine(m_helpPath, fileName);
            String tempString;                       // for debugging the generated mk: string

            // This mk: form only appears in the exception message. hh.exe is started with the
            // shorter path::/topic form.
            tempString = "mk:@MSITStore:" + fullPathname + "::/" + topic;

            try
            {
                // A missing help file produces a message box instead of an attempt to start
                // hh.exe.
                if (System.IO.File.Exists(fullPathname))
                {
                    // For example, the argument is the install directory's ModularDriverWizard.chm
                    // followed by "::/Specify%20Interrupt%20Detect%20Step.htm".
                    System.Diagnostics.Process.Start("hh.exe", fullPathname + "::/" + topic);
                }
                else
                {
                    System.Windows.MessageBox.Show("Help file: " + fullPathname + " cannot be found.");
                }
            }
            catch (Exception e)
            {
                // Any failure, whether reading the path, checking the file or starting the
                // process, is shown in a message box rather than passed back to the dialog.
                System.Windows.MessageBox.Show(String.Format("Exception trying to ShowHelp({0} : {1}.", tempString, e.Message));
            }
        }
    }
    #endregion  class to implement Help

}
