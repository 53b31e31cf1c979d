// Window1.xaml.cs - has all the event code, model name/path, interrupt sequences, etc.

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;

namespace ModularDriverWizard
{
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>

	public partial class Window1 : Window
	{
		/// <summary>
		/// When true, leaving the device page fills the vendor ID and name boxes from the built-in
		/// constants, locks them, and relabels the interrupt-register checkboxes to match the
		/// chosen interrupt kinds. When false, that page always routes to the vendor/device page.
		/// cbIsKeysight_Checked branches on this flag, not on a checkbox state.
		/// </summary>
		bool m_IsForKeysightUsers = false;

		/// <summary>
		/// The detect sequence the interrupt-detect page shows and edits. It is always set to an
		/// element of m_interruptDetectSequences: element 0 at construction and after import, or
		/// the list box selection. The Page_InterruptDetect validation and the detect-page edit
		/// buttons act only on this object.
		/// </summary>
		Steps m_interruptDetectSteps;
		/// <summary>
		/// Steps written under the InterruptQuiesce value name by AddInterruptSequencesToInfFile
		/// and AddInterruptSequencesToIniFile, and edited on Page_InterruptRemove.
		/// </summary>
		Steps m_interruptRemoveSteps;
		/// <summary>
		/// Steps written under the EmergencyDisarm value name and edited on Page_InterruptFailSafe.
		/// </summary>
		Steps m_interruptFailSafeSteps;
		/// <summary>
		/// Steps written as the PXIeSlotDetect value when cbDevHasGeoAddrLines is checked. Leaving
		/// Page_GeographicalAddress with Next requires at least one step here.
		/// </summary>
		Steps m_readGeographicAddressSteps;
		/// <summary>
		/// One Steps object per detect sequence, in list-box order. The INF and INI writers emit
		/// NumDetectSequences equal to its Count, then InterruptDetect0 through
		/// InterruptDetect(Count-1) in this order.
		/// </summary>
		System.Collections.ArrayList m_interruptDetectSequences;
		/// <summary>
		/// The Steps that the shared grid currently displays. AddStep, row clicks and scrolling all
		/// act on this object, so it is reassigned on every page entry and by every add or edit
		/// button before a step dialog opens.
		/// </summary>
		Steps m_stepsBeingEdited;
		/// <summary>
		/// Set by the add and edit buttons before the step dialog opens. AddStep reads it to decide
		/// whether the new step goes before or after the selection.
		/// </summary>
		StepOperation m_StepOperation;

		/// <summary>
		/// Cell text blocks for the step grids. Row 0 holds the header blocks declared in XAML.
		/// Rows 1-7 are created once in the constructor and moved between the four step grids as
		/// pages change.
		/// </summary>
		TextBlock[,] tb = new TextBlock[8,6];
		/// <summary>
		/// Header row plus seven step rows. It bounds the row loops in UpdateGridTextBlocks and
		/// btnInterruptDetectAddSequence_Click.
		/// </summary>
		const int nRows = 8;
		/// <summary>
		/// Number of steps visible at once. Scrolling only happens when a list holds more than
		/// this, and AddStep uses it to keep a newly added step on screen.
		/// </summary>
		const int nDisplayRows = 7;
		/// <summary>
		/// Columns in display order: access, width, address space, offset, mask, value.
		/// </summary>
		const int nColumns = 6;

		string m_UserDocumentsDir;
		/// <summary>
		/// These four names are relative, so File.Exists and File.Copy resolve them against the
		/// process's current directory. The constructor checks all four exist.
		/// </summary>
		string m_templateInfFile = "ktPcieDriverTemplate.inf";
		string m_kernelDriverFile = "ktModInst.sys";
		string m_kernelDriverFileX64 = "ktModInstX64.sys";
		string m_kernelResourcesDll = "ktModInstResources.dll";
		/// <summary>
		/// Cleared when any prerequisite file is missing. While false, wizard_SelectedPageChanging
		/// cancels every page change, so the user can only cancel the wizard.
		/// </summary>
		bool FoundPrerequisites = true;
		/// <summary>
		/// Placeholder vendor name. Leaving the vendor/device page is refused while the name box
		/// still equals this string.
		/// </summary>
		string m_defaultVendorName = "VendorName";
		string m_defaultVendorID   = "FFFF";
		string m_KeysightVendorName = "Keysight Technologies";
		string m_KeysightVendorID   = "15BC";

		/// <summary>
		/// Each interrupt registry line is built as "HKR," + this subkey + value name + "," +
		/// RegFlagForString + data. For example, two detect sequences give the line
		/// HKR,InterruptDetectQuiesce,NumDetectSequences,0x00010000,2.
		/// </summary>
		string IntSequenceSubkeyString = "InterruptDetectQuiesce,";
		string RegFlagForString = "0x00010000,";

		/// <summary>
		/// The channel-count combo-box handlers call into this object to tear down and rebuild the
		/// per-channel DMA page.
		/// </summary>
		DmaConfiguration m_DmaConfiguration;
		/// <summary>
		/// Raw lines of the INI file being imported. btnBrowseExistingIni_Click fills it before
		/// calling ValidateIniFile, which scans it for section headers. WriteImportedIniTagLine
		/// also reads it.
		/// </summary>
		string[] importedINIFile;

		public Window1()
		{
			// Any exception during setup is shown in a message box and swallowed, so the window
			// still opens with whatever handlers and cells were wired before the failure.
			try
			{
				InitializeComponent();
				tbKeysightConfidential.Visibility = Visibility.Collapsed;

				wizard.Help += new RoutedEventHandler(wizard_Help);
				wizard.PageSequenceType = ActiproSoftware.Windows.Controls.Wizard.WizardPageSequenceType.Icons;

				// DMA interrupts
				mtbInterruptStatusOffset.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbInterruptStatusOffset_TextChanged);
				lbxInterruptStatusBar.SelectionChanged += new SelectionChangedEventHandler(lbxInterruptStatusBar_SelectionChanged);
				mtbDmaInterruptStatusOffset.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbDmaInterruptStatusOffset_TextChanged);
				cbxDmaInterruptStatus.SelectionChanged += new SelectionChangedEventHandler(cbxDmaInterruptStatus_SelectionChanged);

				// Checked and Unchecked share one handler, and the handler reads IsChecked to tell
				// which happened. The same pattern holds for the other checkbox pairs below.
				cbNonDmaInterrupts.Checked += new RoutedEventHandler(cbNonDmaInterrupts_Checked);
				cbNonDmaInterrupts.Unchecked += new RoutedEventHandler(cbNonDmaInterrupts_Checked);
				cbDmaInterrupts.Checked += new RoutedEventHandler(cbDmaInterrupts_Checked);
				cbDmaInterrupts.Unchecked += new RoutedEventHandler(cbDmaInterrupts_Checked);
				cbNonDmaIntUsesKeysightRegisters.Checked += new RoutedEventHandler(cbNonDmaIntUsesKeysightRegisters_Checked);
				cbCombinedDmaGpInt.Checked += new RoutedEventHandler(cbCombinedDmaGpInt_Checked);
				cbCombinedDmaGpInt.Unchecked  += new RoutedEventHandler(cbCombinedDmaGpInt_Checked);

				cbSeparateDmaInt.Checked += new RoutedEventHandler(cbSeparateDmaInt_Checked);
				cbSeparateDmaInt.Unchecked += new RoutedEventHandler(cbSeparateDmaInt_Checked);

				// MSI
				cbMultipleMSI.Checked += new RoutedEventHandler(cbMultipleMSI_Checked);
				cbMultipleMSI.Unchecked += new RoutedEventHandler(cbMultipleMSI_Checked);

				// XDMA
				cbXilinxInt.Checked += new RoutedEventHandler(cbXilinxInt_Checked);
				cbXilinxInt.Unchecked += new RoutedEventHandler(cbXilinxInt_Checked);
				cbUsesXDMA.Unchecked += new RoutedEventHandler(cbUsesXDMA_Unchecked);
				cbxNumH2C.SelectionChanged += new SelectionChangedEventHandler(cbxNumH2C_Changed);
				cbxNumC2H.SelectionChanged += new SelectionChangedEventHandler(cbxNumC2H_Changed);

				m_interruptFailSafeSteps = new Steps();
				m_interruptDetectSteps = new Steps();
				m_readGeographicAddressSteps = new Steps();
				m_interruptRemoveSteps = new Steps();
				// Sequence 0 is the same object as m_interruptDetectSteps, so steps edited on the
				// detect page appear in the list that the INF writer walks.
				m_interruptDetectSequences = new System.Collections.ArrayList();
				m_interruptDetectSequences.Add(m_interruptDetectSteps);

				lbInterruptDetectSequence.SelectionChanged += new SelectionChangedEventHandler(lbInterruptDetectSequence_SelectionChanged);

				// check prerequisites
				if (!File.Exists(m_templateInfFile))
				{
					// Each of the four files is checked and reported separately, so the user sees
					// every missing file before the wizard locks page navigation.
					FoundPrerequisites = false;
					System.Windows.Forms.MessageBox.Show(string.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_templateInfFile));
					Repaint();
				}

				if (!File.Exists(m_kernelDriverFile))
				{
					FoundPrerequisites = false;
					System.Windows.Forms.MessageBox.Show(string.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelDriverFile));
					Repaint();
				}

				if (!File.Exists(m_kernelDriverFileX64))
				{
					FoundPrerequisites = false;
					System.Windows.Forms.MessageBox.Show(string.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelDriverFileX64));
					Repaint();
				}

				if (!File.Exists(m_kernelResourcesDll))
				{
					FoundPrerequisites = false;
					System.Windows.Forms.MessageBox.Show(string.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelResourcesDll));
					Repaint();
				}

				mtbDeviceModelName.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbDeviceModelName_TextChanged);
				mtbDeviceModelDesc.KeyDown += new KeyEventHandler(mtbDeviceModelDesc_KeyDown);
				wizard.SelectedPageChanging += new EventHandler<ActiproSoftware.Windows.Controls.Wizard.WizardSelectedPageChangeEventArgs>(wizard_SelectedPageChanging);

				// The user's documents folder is the default parent of the output directory and
				// the fallback start folder for the directory browser.
				m_UserDocumentsDir = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				// The initial output directory is the documents folder plus the current file-name
				// prefix. mtbDeviceModelName_TextChanged later swaps the last path component as
				// the model name changes.
				tbDirName.Text = m_UserDocumentsDir + @"\" + mtbFileNamePrefix.Text;
				UpdateStorageLocationPaths();
			
			    // The header cells come from XAML, and their widths set the widths of the
			    // generated cells below them.
			    tb[0,0] = tbAccess;
				tb[0,1] = tbWidth;
				tb[0,2] = tbSpace;
		     	tb[0,3] = tbOffset;
				tb[0,4] = tbMask;
				tb[0,5] = tbValue;

				// Rows and columns are counted from gridInterruptDetect, while tb is fixed at 8x6.
				// The four step grids are therefore expected to share this shape, since
				// PopulateGrid and DepopulateGrid index tb with each grid's own counts.
				for (int r = 1; r < gridInterruptDetect.RowDefinitions.Count; r++)
				{
					for (int c = 0; c < gridInterruptDetect.ColumnDefinitions.Count; c++)
					{
						tb[r, c] = new TextBlock();
						tb[r, c].Height = tbAccess.Height;
						tb[r, c].Background = Brushes.White;
						tb[r,c].Width = tb[0,c].Width;
						// Every cell in row r gets the RowN handler for its row, and that handler
						// passes the fixed row number to ProcessMouseDownClickOnGridRow. A click
						// anywhere in a row therefore selects that row's step.
						if (r == 1) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row1_MouseLeftButtonDown);
						}
						if (r == 2) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row2_MouseLeftButtonDown);
						}
						if (r == 3) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row3_MouseLeftButtonDown);
						}
						if (r == 4) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row4_MouseLeftButtonDown);
						}
						if (r == 5) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row5_MouseLeftButtonDown);
						}
						if (r == 6) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row6_MouseLeftButtonDown);
						}
						if (r == 7) // an ugly way to create mouse event handlers
						{
							tb[r, c].MouseLeftButtonDown += new MouseButtonEventHandler(Row7_MouseLeftButtonDown);
						}
						// These calls only set the attached row and column. The cells join a
						// visual tree later, when PopulateGrid adds them to the grid of the page
						// being entered.
						Grid.SetRow(tb[r, c], r);
						Grid.SetColumn(tb[r, c], c);
					}
				}
			}
			catch (System.Exception e)
			{
				System.Windows.MessageBox.Show(e.Message);
			}
		}

		/// <summary>
		/// Checks the current Windows token for the built-in Administrators role. Leaving the
		/// welcome page requires this, and the later registry writes under HKLM and the driver
		/// install depend on it.
		/// </summary>
		internal bool IsRunAsAdmin()
		{
			System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
			System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(id);
			return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Maps the selected page name to an HTML help topic, with spaces written as %20. The three
		/// per-channel DMA pages share one topic. A page not listed here opens no help, and a null
		/// owner control is passed to the helper.
		/// </summary>
		void wizard_Help(object sender, RoutedEventArgs e)
		{
			ActiproSoftware.Windows.Controls.Wizard.WizardPage page = wizard.SelectedPage;
			System.Windows.Forms.Control control = null;		// might want control_forms to be the main form
			WizardHelp helper = new WizardHelp();

			if ( page.Name == "Page_Welcome")
				helper.ShowHelp(control, @"Welcome.htm");

			if ( page.Name == "Page_SpecifyInterruptRegisterType")
				helper.ShowHelp(control, @"Specify%20Interrupt%20Register%20Type.htm");

			if (page.Name == "Page_SpecifyDevice")
				helper.ShowHelp(control, @"Specify%20Hardware.htm");

			if ( page.Name == "Page_VendorID_DeviceID")
				helper.ShowHelp(control, @"Enter%20Vendor%20and%20Device%20Information.htm");

			if (page.Name == "Page_Subsystem_VendorID_Subsystem_ID")
				helper.ShowHelp(control, @"Enter%20Subsystem%20Vendor%20ID%20and%20Subsystem%20ID%20Information.htm");

			if (page.Name == "Page_SpecifyAcrLocation")
				helper.ShowHelp(control, @"Specify%20Signature%20ACR%20Location.htm");
  
		    if (page.Name == "Page_KeysightDma")
				helper.ShowHelp(control, @"Agilent%20DMA.htm");

			if (page.Name == "Page_PerChannelDmaInfo")
				helper.ShowHelp(control, @"Enter%20DMA%20Channel%20Information.htm");

			if (page.Name == "Page_PerChannelKeystoneDmaInfo")
				helper.ShowHelp(control, @"Enter%20DMA%20Channel%20Information.htm");

			if (page.Name == "Page_PerChannelXilinxDmaInfo")
				helper.ShowHelp(control, @"Enter%20DMA%20Channel%20Information.htm");
 
		    if (page.Name == "Page_UsesKeysightInterruptStatus")
				helper.ShowHelp(control, @"Keysight%20Device%20Interrupt%20Handling.htm");

		 	if (page.Name == "Page_InterruptDetect")
				helper.ShowHelp(control, @"Interrupt%20Detection.htm");

			if (page.Name == "Page_InterruptRemove")
				helper.ShowHelp(control, @"Interrupt%20Removal.htm");

			if (page.Name == "Page_InterruptFailSafe")
				helper.ShowHelp(control, @"Interrupt%20Disable.htm");

 			if (page.Name == "Page_GeographicalAddress")
				helper.ShowHelp(control, @"PXIe%20Read%20Geographical%20Address%20Step.htm");

			if (page.Name == "Page_ModelNameAndPath")
				helper.ShowHelp(control, @"Enter%20Model%20Name%20and%20Path.htm");

			if (page.Name == "Page_FilesCreated")
				helper.ShowHelp(control, @"Files%20Created.htm");

			if (page.Name == "Page_Last")
				helper.ShowHelp(control, @"Wizard%20Completed.htm");
		}

		/// <summary>
		/// Builds full paths for the two driver files from the output directory and prefix. For
		/// example, directory C:\Out\ABC with prefix ABC gives C:\Out\ABC\ABC.sys and
		/// C:\Out\ABC\ABCX64.sys. Entering Page_ModelNameAndPath later overwrites these boxes with
		/// bare file names.
		/// </summary>
		private void UpdateStorageLocationPaths()
		{
			tbNewKernelDriverName.Text  = tbDirName.Text + @"\" + mtbFileNamePrefix.Text + @".sys"; 
			tbNewKernelDriverX64Name.Text = tbDirName.Text + @"\" + mtbFileNamePrefix.Text + @"X64.sys";
		}

		/// <summary>
		/// Set on the first key press in the description box. After that, model-name edits stop
		/// copying into the description, so a typed description is kept.
		/// </summary>
		bool m_mtbDeviceDescUpdated = false;
		private void mtbDeviceModelDesc_KeyDown(object sender, KeyEventArgs e)
		{
			m_mtbDeviceDescUpdated = true;
		}

		/// <summary>
		/// Keeps the file-name prefix, the output directory's last component, and (until the user
		/// types one) the description in step with the model name. For example, model "ABC" with
		/// directory C:\Out\Old gives prefix ABC and directory C:\Out\ABC. A directory text without
		/// a backslash is left unchanged.
		/// </summary>
		private void mtbDeviceModelName_TextChanged(object sender, RoutedEventArgs e)
		{
			mtbFileNamePrefix.Text = mtbDeviceModelName.Text.Trim();
			int lastSlash = tbDirName.Text.LastIndexOf('\\');
			if (lastSlash >= 0)
			{
				string s = tbDirName.Text.Substring(0, lastSlash);
				s += @"\";
				s += mtbFileNamePrefix.Text;
				tbDirName.Text = s;
			}

			UpdateStorageLocationPaths();

			if (!m_mtbDeviceDescUpdated)
			{
				mtbDeviceModelDesc.Text = mtbDeviceModelName.Text;
			}
		}

		/// <summary>
		/// A cleared selection, as can happen while items are removed, is forced back to sequence
		/// 0. oldSteps and m_interruptDetectSteps end up as the same selected object, so the grid
		/// is redrawn from the sequence now selected, and m_stepsBeingEdited follows it.
		/// </summary>
		private void lbInterruptDetectSequence_SelectionChanged(object sender, RoutedEventArgs e)
		{
			int idx = lbInterruptDetectSequence.SelectedIndex;
			if (idx < 0)
			{
				idx = 0;
				lbInterruptDetectSequence.SelectedIndex = 0;
			}
			Steps oldSteps = (Steps)m_interruptDetectSequences[idx];
			m_interruptDetectSteps = (Steps)m_interruptDetectSequences[lbInterruptDetectSequence.SelectedIndex];
			m_stepsBeingEdited = m_interruptDetectSteps;
			UpdateGridTextBlocks(oldSteps);
		}

		/// <summary>
		/// Runs before any output is created. It rejects model names with characters not allowed in
		/// file names, creates the output directory if needed, deletes an existing INF of the
		/// target name, and proves the directory is writable by writing and removing a small file.
		/// Every failure is reported and returns false, which keeps the wizard on the model page.
		/// </summary>
		private bool ValidateModelNameAndPath()
		{
			string sModelName = mtbDeviceModelName.Text.Trim();
			char[] invalidChars = Path.GetInvalidFileNameChars();
			for (int i = 0; i < invalidChars.Length; i++)
			{
				if (sModelName.Contains(invalidChars[i]))
				{
					System.Windows.Forms.MessageBox.Show(string.Format("ModuleName \"{0}\" has illegal character:{1}", sModelName, invalidChars[i]));
					Repaint();
					return false;
				}
			}

			// The directory is created here rather than in CreateFiles, so a path that cannot be
			// created is reported while the user can still change it.
			if (!Directory.Exists(tbDirName.Text))
			{
				try
				{
					Directory.CreateDirectory(tbDirName.Text);
				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} trying to create directory {1}.", e.Message, tbDirName.Text));
					Repaint();
					return false;
				}

			}

			// Any earlier INF at the target path is removed now. CreateInfFile writes a fresh one
			// only after this method succeeds.
			string file = tbDirName.Text + @"\" + tbNewInfName.Text;
			if (File.Exists(file))
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} trying to delete file {1}.", e.Message, file));
					Repaint();
					return false;
				}
			}

			try
			{
				// The probe file uses the same name as the real INF, so a locked or read-only
				// target fails here instead of midway through CreateFiles.
				StreamWriter sw = new StreamWriter(tbDirName.Text + @"\" + tbNewInfName.Text);
				if (sw == null)
				{
					System.Windows.Forms.MessageBox.Show(string.Format("Error creating file {0}.", tbNewInfName.Text));
					Repaint();
					return false;
				}
				sw.WriteLine("; This is an Keysight IO Libraries Driver Wizard created file.");
				sw.WriteLine("; It is an INF file used to associate the kernel driver with a module or chassis.");
				sw.WriteLine("; ");
				sw.Close();
				// The probe is deleted right away. CreateInfFile writes the real content later.
				File.Delete(file);
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} creating file {1}.", e.Message, tbNewInfName.Text));
				Repaint();
				return false;
			}

			return true;
		}

		/// <summary>
		/// A WPF element can have only one parent, so the shared cells must be taken out of the old
		/// page's grid before PopulateGrid adds them to the next page's grid.
		/// </summary>
		private void DepopulateGrid(Grid grid)
		{
			for (int r = 1; r < grid.RowDefinitions.Count; r++)
			{
				for (int c = 0; c < grid.ColumnDefinitions.Count; c++)
				{
					grid.Children.Remove(tb[r, c]);
				}
			}
		}

		/// <summary>
		/// Adds the shared rows 1-7 to the given grid. Called only after DepopulateGrid has removed
		/// them from the previous grid.
		/// </summary>
		private void PopulateGrid(Grid grid)
		{
			for (int r = 1; r < grid.RowDefinitions.Count; r++)
			{
				for (int c = 0; c < grid.ColumnDefinitions.Count; c++)
				{
					grid.Children.Add(tb[r, c]);
				}

			}

		}

		/// <summary>
		/// Null and empty values come back unchanged, so empty grid cells stay blank instead of
		/// showing a bare "0x". For example, "1F" becomes "0x1F".
		/// </summary>
		private string AddHexPrefix(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			if (s.Length == 0)
				return s;
			return "0x" + s;
		}

		/// <summary>
		/// Numbers 0 to 5 print as BAR0 to BAR5, and any larger number prints as CFG. StringToStep
		/// and StepToString use the same mapping, with CFG stored as 6.
		/// </summary>
		private string BarNumToString(int barNum)
		{
			if (barNum <= 5)
				return string.Format("BAR{0:D}", barNum);
		
			// barNum == 6
			return "CFG";
		}

		/// <summary>
		/// Display row r (1-7) shows the step at list index IdxMappedToRow1 + r - 1. Rows past the
		/// end of the list are blanked. For example, with IdxMappedToRow1 = 3 and SelectedMapIdx =
		/// 5, row 3 shows step 5 in white on dark blue and the other rows use black on white. A
		/// null list entry leaves its row's text and colours as they were.
		/// </summary>
		public void UpdateGridTextBlocks(Steps steps)
		{
			System.Collections.ArrayList arrayList = steps.ArrayList;

			for (int r = 1; r < nRows; r++)
			{
				if (steps.IdxMappedToRow1 + (r-1) >= arrayList.Count)
				{
					tb[r, 0].Text = null;
					tb[r, 1].Text = null;
					tb[r, 2].Text = null;
					tb[r, 3].Text = null;
					tb[r, 4].Text = null;
					tb[r, 5].Text = null;
					for (int c = 0; c < nColumns; c++)
					{
						tb[r, c].Foreground = Brushes.Black;
						tb[r, c].Background = Brushes.White;
					}
				}
				else
				{
					SequenceStep step = (SequenceStep)arrayList[steps.IdxMappedToRow1 + (r-1)];
					if (step != null)
					{
						tb[r, 0].Text = step.AccessString;
						tb[r, 1].Text = step.DataWidth.ToString();
						tb[r, 2].Text = BarNumToString(step.BarNum);
						tb[r, 3].Text = AddHexPrefix(step.ByteOffset);
						tb[r, 4].Text = AddHexPrefix(step.MaskString);
						tb[r, 5].Text = AddHexPrefix(step.ValueString);
						if (steps.SelectedMapIdx == (steps.IdxMappedToRow1 + r - 1))
						{
							for (int c = 0; c < nColumns; c++)
							{
								tb[r, c].Foreground = Brushes.White;
								tb[r, c].Background = Brushes.DarkBlue;
							}
						}
						else
						{
							for (int c = 0; c < nColumns; c++)
							{
								tb[r, c].Foreground = Brushes.Black;
								tb[r, c].Background = Brushes.White;
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Inserts a step returned from a step dialog into m_stepsBeingEdited at a position set by
		/// m_StepOperation, then redraws the grid. An empty list simply receives the step, which
		/// becomes selected and shown on row 1. EditStep inserts nothing and only redraws.
		/// </summary>
		public void AddStep(SequenceStep newStep)
		{
			System.Collections.ArrayList arrayList = null;
			int idxMappedToRow1;
			int selectedMapIdx;

			Steps steps = m_stepsBeingEdited;

			arrayList       = steps.ArrayList;
			idxMappedToRow1 = steps.IdxMappedToRow1;
			selectedMapIdx  = steps.SelectedMapIdx;

			if (arrayList.Count == 0)
			{
				arrayList.Add(newStep);
				steps.IdxMappedToRow1 = 0;
				steps.SelectedMapIdx = 0;
			}
			else if (m_StepOperation == StepOperation.AddStepAfter)
			{
				// The new step lands after the selection and becomes the selection. With no
				// selection (-1) it goes to index 0. If the new selection would fall below row 7,
				// the view scrolls by one. For example, IdxMappedToRow1 = 0 and selection 6 gives
				// selection 7 and proposed top 1, so rows then show steps 1-7 with the new step on
				// row 7.
				arrayList.Insert(selectedMapIdx + 1, newStep);
				steps.SelectedMapIdx++;
				int dProposedDisplayRows = steps.SelectedMapIdx - (nDisplayRows - 1);
				if (steps.IdxMappedToRow1 < dProposedDisplayRows)
					steps.IdxMappedToRow1++;
			}
			else if (m_StepOperation == StepOperation.AddStepBefore)
			{
				// The step is inserted at the selected index and pushes the selected step down.
				// SelectedMapIdx is unchanged, so the highlight moves onto the new step. With no
				// selection the step goes first.
				arrayList.Insert(selectedMapIdx < 0 ? 0 : selectedMapIdx, newStep);
			}
			else if ( m_StepOperation == StepOperation.EditStep )
			{
				// We should never get here
			}
			UpdateGridTextBlocks(steps);
		}

		/// <summary>
		/// Drops everything up to and including the first X, in either case. For example, "0x1F"
		/// becomes "1F" and "0X00FF" becomes "00FF". Text without an X is returned as is.
		/// </summary>
		private string StripLeadingHexFormat(string s)
		{
			int idx = s.ToUpper().IndexOf("X");
			if ( idx >= 0)
				return s.Substring(idx+1);

			return s;
		}

		/// <summary>
		/// Parses one step from INI text, with the trailing semicolon already split off, into step.
		/// The tokens are: access letter plus width, address space, offset, then mask and value
		/// depending on access type. For example, "C32 BAR0 0x10 0xFF 0x01" gives Compare, width
		/// 32, BAR 0, offset "10", mask "FF", value "01". Any unrecognised or surplus token shows a
		/// message and returns false.
		/// </summary>
		private bool StringToStep(string sStep, SequenceStep step, bool IsGeoAddrStep)
		{
			int idx = 0;
			// Runs of whitespace collapse to one space and the text is upper-cased, so "r32
			// bar2" splits into the same tokens as "R32 BAR2".
			Regex r = new System.Text.RegularExpressions.Regex(@"\s+");
			sStep = r.Replace(sStep, " ");
			sStep = sStep.ToUpper();
			string[] parsedLine = sStep.Split(' ');
			for (int i = 0; i < parsedLine.Length; i++)
			{
				string s = parsedLine[i];
				idx = 0;
				if ( i == 0)	// access type and data width
				{
					if (s[idx] == 'R')
						step.AccessType = SequenceStepAccessType.Read;
					else if (s[idx] == 'W')
						step.AccessType = SequenceStepAccessType.Write;
					else if (s[idx] == 'C')
						step.AccessType = SequenceStepAccessType.Compare;
					else if (s[idx] == 'M')
					{
						// The same letter M means a masked geographic-address read when parsing
						// PXIeSlotDetect and a masked read-write elsewhere. The caller picks which
						// through IsGeoAddrStep.
						if (IsGeoAddrStep)
						{
							step.AccessType = SequenceStepAccessType.MaskedReadOfGeoAddr;
						}
						else
						{
							step.AccessType = SequenceStepAccessType.MaskedRW;
						}
					}
					else if (s[idx] == 'N')
						step.AccessType = SequenceStepAccessType.NotEqualsCompare;
					else
					{
						System.Windows.MessageBox.Show(string.Format("Unrecognized AccessType: {0}, step:{1}", s[idx], sStep));
						return false;
					}
					// The width digits follow the access letter directly. Only 8, 16, 32 and 64
					// are accepted, so "W32" gives width 32 and "W24" is rejected.
					idx++;
					if (s[idx] == '8')
					{
						step.DataWidth = 8;
						idx++;
					}
					else if (s[idx] == '1' && idx + 1 < s.Length && s[idx+1] == '6')
					{
						step.DataWidth = 16;
						idx += 2;
					}
					else if (s[idx] == '3' && idx + 1 < s.Length && s[idx+1] == '2')
					{
						step.DataWidth = 32;
						idx += 2;
					}
					else if (s[idx] == '6' && idx + 1 < s.Length && s[idx+1] == '4')
					{
						step.DataWidth = 64;
						idx += 2;
					}
					else
					{
						System.Windows.MessageBox.Show(string.Format("Unrecognized Data Width in .INI file step: {0}", sStep));
						return false;
					}
				}
				else if (i == 1) // address space
				{
					if (s == "BAR0")
						step.BarNum = 0;
					else if (s == "BAR1")
						step.BarNum = 1;
					else if (s == "BAR2")
						step.BarNum = 2;
					else if (s == "BAR3")
						step.BarNum = 3;
					else if (s == "BAR4")
						step.BarNum = 4;
					else if (s == "BAR5")
						step.BarNum = 5;
					else if (s == "CFG")
						step.BarNum = 6;
					else
					{
						System.Windows.MessageBox.Show(string.Format("Unrecognized Address Space in .INI file step:{0}", sStep));
						return false;
					}
				}
				else if ( i == 2 ) // offset
				{
					step.ByteOffset = StripLeadingHexFormat( s );
				}
				else if ( i == 3) // mask
				{
					// For a Write the fourth token is the value to write. For the compare and
					// masked kinds it is the static mask. A Read has no fourth token, so one
					// reports too many parameters.
					if (step.AccessType == SequenceStepAccessType.Compare)
						step.StaticMask = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.Write)
						step.WriteCompareValue = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
						step.StaticMask = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
						step.StaticMask = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.MaskedRW)
						step.StaticMask = StripLeadingHexFormat(s);
					else
					{
						System.Windows.MessageBox.Show(string.Format("Too many parameters in .INI file step:{0}", sStep));
						return false;
					}
				}
				else if (i == 4) // value part 1
				{
					// Only compare and masked kinds take a fifth token, the compare or write
					// value. Read and Write reject it.
					if (step.AccessType == SequenceStepAccessType.Compare)
						step.WriteCompareValue = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
						step.WriteCompareValue = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
						step.WriteCompareValue = StripLeadingHexFormat(s);
					else if (step.AccessType == SequenceStepAccessType.MaskedRW)
						step.WriteCompareValue = StripLeadingHexFormat(s);
					else
					{
						System.Windows.MessageBox.Show(string.Format("Too many parameters in .INI file step:{0}", sStep));
						return false;
					}
				}
				else  // too many tokens
				{
					System.Windows.MessageBox.Show(string.Format("Too many parameters in .INI file step:{0}", sStep));
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Renders a step in the same text format StringToStep parses, ending with a semicolon so
		/// steps can be concatenated into one quoted registry or INI string. For example, Read
		/// width 32 on BAR2 at offset 40 gives "R32 BAR2 0x40;". Compare with static mask FF and
		/// value 1 gives "C32 BAR0 0x10 0xFF 0x1;".
		/// </summary>
		private string StepToString(SequenceStep step)
		{
			string s = "";
			if (step.AccessType == SequenceStepAccessType.Read)
				s = "R";
			else if (step.AccessType == SequenceStepAccessType.Write)
				s = "W";
			else if (step.AccessType == SequenceStepAccessType.Compare)
				s = "C";
			else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
				s = "N";
			else if (step.AccessType == SequenceStepAccessType.MaskedRW)
				s = "M";
			else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
				s = "M";

			s += step.DataWidth.ToString();
			s += " ";

			// Bar number 6 prints as CFG. Every other number prints as BAR followed by the number.
			if (step.BarNum == 6)
				s += "CFG";
			else
				s += "BAR" + step.BarNum.ToString();
			s += " 0x";

			s += step.ByteOffset;
			if (step.AccessType == SequenceStepAccessType.MaskedRW ||
				step.AccessType == SequenceStepAccessType.Compare ||
				step.AccessType == SequenceStepAccessType.NotEqualsCompare ||
				step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
			{
				// When UseStaticMask is false, the mask position holds "M@BAR<n> 0x<offset>",
				// naming the register the mask is read from, instead of a literal mask.
				if (step.UseStaticMask)
				{
					s += " 0x";
					s += step.StaticMask;
				}
				else
				{
					s += " ";
					s = s + "M@BAR" + step.DynamicMaskBarNum.ToString();
					s += " 0x"; 
					s += step.DynamicMaskOffset;
				}
			}
			if (step.AccessType == SequenceStepAccessType.Write
				|| step.AccessType == SequenceStepAccessType.MaskedRW
				|| step.AccessType == SequenceStepAccessType.Compare
				|| step.AccessType == SequenceStepAccessType.NotEqualsCompare
				|| step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
			{
				s += " 0x";
				s += step.WriteCompareValue;
			}
			s += ";";

			return s;
		}

		/// <summary>
		/// Copies the generic 32-bit and 64-bit kernel drivers into the output directory as
		/// &lt;prefix&gt;.sys and &lt;prefix&gt;X64.sys. An existing target is deleted and
		/// recopied, except when the output directory is the application directory and the prefix
		/// is ktModInst. In that case target and source are the same file, and deleting it would
		/// destroy the source.
		/// </summary>
		private bool CreateKernelDriverSysFile()
		{
			string thisApplicationPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string file;
			file = tbDirName.Text;
			file += @"\" + mtbFileNamePrefix.Text + @".sys";
			try
			{
				if (File.Exists(file))
				{
					// We are running from the intended source directory
					// and source and destination file names both are ktModInst.sys.  no copy needed!
					if ( (thisApplicationPath != tbDirName.Text) || (mtbFileNamePrefix.Text != "ktModInst"))
					{
						File.Delete(file);
                        File.Copy(m_kernelDriverFile, file);
					}
				}
				else
				{
					File.Copy(m_kernelDriverFile, file);
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} creating {1}", e.Message, file));
				Repaint();
				return false;
			}

			// The 64-bit copy follows the same rule with the X64 file names. A failure here leaves
			// the 32-bit copy already in place.
			file = tbDirName.Text;
			file += @"\" + mtbFileNamePrefix.Text + @"X64.sys";
			try
			{
				if (File.Exists(file))
				{
					// We are running from the intended source directory
					// and source and destination file names both are ktModInstX64.sys.  no copy needed!
					if ((thisApplicationPath != tbDirName.Text) || (mtbFileNamePrefix.Text != "ktModInst"))
					{
						File.Delete(file);
						File.Copy(m_kernelDriverFileX64, file);
					}
				}
				else
				{
					File.Copy(m_kernelDriverFileX64, file);
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} creating {1}", e.Message, file));
				Repaint();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the resources DLL as &lt;prefix&gt;Resources.dll. Here an existing target is kept
		/// whenever the output directory is the application directory, whatever the prefix.
		/// </summary>
		private bool CreateKernelDriverResourcesDll()
		{
			string thisApplicationPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string file;

			file = tbDirName.Text;
			file += @"\" + mtbFileNamePrefix.Text + @"Resources.dll";
			try
			{
				if (File.Exists(file))
				{
					// We are running from the intended source directory    no copy needed!
					if (thisApplicationPath != tbDirName.Text)
					{
						File.Delete(file);
						File.Copy(m_kernelResourcesDll, file);
					}
				}
				else
				{
					File.Copy(m_kernelResourcesDll, file);
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Exception {0} creating {1}", e.Message, file));
				Repaint();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes the interrupt registry lines in a fixed order: the sequence count, each
		/// InterruptDetect&lt;i&gt; with its steps joined into one quoted string, then
		/// InterruptQuiesce and EmergencyDisarm. An empty Steps list still produces its line, with
		/// an empty quoted string.
		/// </summary>
		private void AddInterruptSequencesToInfFile(StreamWriter sw)
		{
			Steps steps;
			SequenceStep step;
			string s = "HKR," + IntSequenceSubkeyString + "NumDetectSequences," + RegFlagForString + m_interruptDetectSequences.Count.ToString();
			sw.WriteLine(s);

			for (int i = 0; i < m_interruptDetectSequences.Count; i++)
			{
				s = "HKR,";
				s += IntSequenceSubkeyString;
				s = s + "InterruptDetect" + i.ToString() +  ",";
				s += RegFlagForString;
				s += @"""";
				steps = (Steps)m_interruptDetectSequences[i];
				for (int j = 0; j < steps.ArrayList.Count; j++)
				{
					step = (SequenceStep)steps.ArrayList[j];
					s += StepToString(step);
				}
				s += @"""";
				sw.WriteLine(s);
			}

			s = "HKR,";
			s += IntSequenceSubkeyString;
			s += "InterruptQuiesce,";
			s += RegFlagForString;
			s += @"""";
			steps = m_interruptRemoveSteps;
			for (int i = 0; i < steps.ArrayList.Count; i++)
			{
				step = (SequenceStep)steps.ArrayList[i];
				s += StepToString(step);
			}
			s += @"""";
			sw.WriteLine(s);

			s = "HKR,";
			s += IntSequenceSubkeyString;
			s += "EmergencyDisarm,";
			s += RegFlagForString;
			s += @"""";
			steps = m_interruptFailSafeSteps;
			for (int i = 0; i < steps.ArrayList.Count; i++)
			{
				step = (SequenceStep)steps.ArrayList[i];
				s += StepToString(step);
			}
			s += @"""";
			sw.WriteLine(s);
		}

		/// <summary>
		/// Creates the INF first, then the two driver files, then the DLL, and stops at the first
		/// failure. Files already written stay on disk. An exception from CreateDirectory reaches
		/// the catch in wizard_SelectedPageChanging, which keeps the user on the model page.
		/// </summary>
		private bool CreateFiles()
		{
			if (!Directory.Exists(tbDirName.Text))
			{
				Directory.CreateDirectory(tbDirName.Text);
			}
			if (!CreateInfFile())
				return false;
			if (!CreateKernelDriverSysFile())
				return false;
			if (!CreateKernelDriverResourcesDll())
				return false;
			return true;
		}

		/// <summary>
		/// Supplies the device-specific registry lines that CreateInfFile inserts after the
		/// template's security line. Interrupt sequences are added only when non-DMA interrupts are
		/// chosen, and the geographic-address step string only when the device has
		/// geographic-address lines.
		/// </summary>
		private void AddKeys(StreamReader sr, StreamWriter sw)
		{
			Steps steps;
			SequenceStep step;
			string s;
			// Are we using Interrupt Detect Quiesce
			if (cbNonDmaInterrupts.IsChecked == true)
			{
				AddInterruptSequencesToInfFile(sw);
			}

			// are we using new Read Geographical Address Step
			if (cbDevHasGeoAddrLines.IsChecked == true)
			{
				// This builds the same HKR,subkey,value,flag,"steps" shape as the interrupt lines,
				// with GeographicalAddress as the subkey.
				s = "HKR,";
				s += "GeographicalAddress,";
				s += "PXIeSlotDetect,";
				s += RegFlagForString;
				s += @"""";
				steps = m_readGeographicAddressSteps;
				for (int i = 0; i < steps.ArrayList.Count; i++)
				{
					step = (SequenceStep)steps.ArrayList[i];
					s += StepToString(step);
				}
				s += @"""";
				sw.WriteLine(s);
			}
		}

		/// <summary>
		/// Streams the template INF into the output INF line by line. It replaces the model,
		/// description and prefix placeholders, rebuilds the hardware-ID, vendor, class-name,
		/// DriverVer and class GUID lines, and inserts the MSI keys and AddKeys output after the
		/// security line. The finally block closes both streams on every exit.
		/// </summary>
		private bool CreateInfFile()
		{
			int r;
			// The reader is opened outside the try, so a missing template throws to the caller
			// before any output file is created.
			StreamReader sr = new StreamReader(m_templateInfFile);
			StreamWriter sw = null;
			try
			{
			if (sr == null)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Error opening file {0}.", m_templateInfFile));
				Repaint();
				return false;
			}

			// Create the destination/output file
			string outputFileName = tbDirName.Text + @"\" + tbNewInfName.Text;
			sw = new StreamWriter(outputFileName);
			if (sw == null)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Error creating file {0}.", tbNewInfName.Text));
				Repaint();
				return false;
			}
			sw.WriteLine("; This file was created by the Keysight Modular Driver Wizard.");
			sw.WriteLine("; ");

			// Go through the template file, substituting model name,vendor id, device id, etc	
			string sLine;
			string s;
			string sModelName = "ktModelNameGoesHere";
			string sModelDesc = "ktModelDescGoesHere";
			string sFileNamePrefix = "ktFileNamePrefixGoesHere";
			string sInfModuleInstall = @"%KtModInst% = KtInstall,PCI\VEN_15bc&DEV_1237";
			string sInfDeviceDesc = @"Vendor      = ""Keysight Technologies""";
			string sInfClassName = @"KtClassName  = ""Keysight Modular Hardware""";
			string sInfDriverVer = "DriverVer = ";
			string sInfSecurity = @"HKR,,Security,,%KtSecDesc%";
			string sInfClassGuid2 = @"ClassGuid = {4F9D39F3-40FD-4915-8A1F-30C8A785A51C}";
			string sInfClassGuid3 = @"KtClassGuid  = ""{4F9D39F3-40FD-4915-8A1F-30C8A785A51C}""";
			sLine = sr.ReadLine();
			while (sLine != null)
			{
				// The security line is the anchor for the inserted keys. It is written unchanged,
				// then the extra keys follow, and the next template line is read in and handled by
				// the rest of the loop. This way the anchor is not written a second time. If the
				// template ends right after the anchor, the loop stops.
				if (sLine.IndexOf(sInfSecurity) >= 0)
				{
					sw.WriteLine(sLine);
					// MSI list index 0 adds no MSI keys. Other indexes turn on MSI support, and
					// the multiple-MSI option adds a 128-message limit and affinity policy keys on
					// top. A disabled MSI list adds nothing, whatever its selection.
					if (rblMsiInterrupt.IsEnabled == true &&
						rblMsiInterrupt.SelectedIndex != 0 &&
						(cbMultipleMSI.IsChecked == true))
					{
						sw.WriteLine("HKR, Interrupt Management,, 0x00000010");
						sw.WriteLine("HKR, Interrupt Management\\MessageSignaledInterruptProperties,,0x00000010");
						sw.WriteLine(@"HKR, Interrupt Management\Affinity Policy, 0x00000010");
						sw.WriteLine(@"HKR, Interrupt Management\MessageSignaledInterruptProperties, MSISupported, 0x00010001, 1");
						sw.WriteLine(@"HKR, Interrupt Management\MessageSignaledInterruptProperties, MessageNumberLimit, 0x00010001, 128");
						sw.WriteLine(@"HKR, Interrupt Management\Affinity Policy, DevicePolicy, 0x00010001, 5 ;IrqPolicySpreadMessagesAcrossAllProcessors");
						sw.WriteLine(@"HKR, Interrupt Management\Affinity Policy, GroupPolicy, 0x00010001, 1");
						sw.WriteLine(";");
					}
					else if (rblMsiInterrupt.IsEnabled == true &&
						rblMsiInterrupt.SelectedIndex != 0)
					{
						sw.WriteLine("HKR, Interrupt Management,, 0x00000010");
						sw.WriteLine("HKR, Interrupt Management\\MessageSignaledInterruptProperties,,0x00000010");
						sw.WriteLine(@"HKR, Interrupt Management\MessageSignaledInterruptProperties, MSISupported, 0x00010001, 1");
						sw.WriteLine(";");
					}

					AddKeys(sr, sw);
					sLine = sr.ReadLine();
					if (sLine == null)
						break;
				}

				// Placeholder substitution runs on every line before the special cases below, so a
				// special line may contain placeholders too.
				sLine = sLine.Replace(sModelName, mtbDeviceModelName.Text);
				sLine = sLine.Replace(sModelDesc, mtbDeviceModelDesc.Text);
				sLine = sLine.Replace(sFileNamePrefix, mtbFileNamePrefix.Text);

				// The hardware ID keeps everything before the template's vendor and device text
				// and appends the entered IDs. Subsystem ID comes before subsystem vendor ID. For
				// example, vendor 1234, device 5678, subsystem 0001, subsystem vendor 1234 and
				// revision 01 give ...VEN_1234&DEV_5678&SUBSYS_00011234&REV_01.
				if (sLine.IndexOf(sInfModuleInstall) >= 0)
				{
					r = sLine.IndexOf("15bc&DEV_1237");
					s = sLine.Substring(0, r);
					s += mtbVendorID.Text;
					s += "&DEV_";
					s += mtbDeviceID.Text;
					if (cbUseSubsystemInfo.IsChecked == true)
					{
						s += "&SUBSYS_";
						s += mtbSubsystemID.Text;
						s += mtbSubVendorID.Text;
						s += "&REV_";
						s += mtbRevisionID.Text;
					}
					else
					{
						// Without subsystem information, a line with a zero subsystem and the
						// revision is written here. After the if-chain, the same prefix with only
						// vendor and device is written as well.
						sw.WriteLine(s + "&SUBSYS_00000000&REV_" + mtbRevisionID.Text);
					}
				}
				else if (sLine.IndexOf(sInfDeviceDesc) >= 0)
				{
					// The text from the vendor name onward is replaced, so the closing quote is
					// added back after the entered name.
					r = sLine.IndexOf("Keysight Technologies");
					s = sLine.Substring(0, r);
					s += mtbVendorName.Text;
					s += @"""";
				}
				else if (sLine.IndexOf(sInfClassName) >= 0)
				{
					r = sLine.IndexOf("Keysight Modular");
					s = sLine.Substring(0, r);
					s += @"Keysight-VISA Modular Devices""";
				}
				else if (sLine.IndexOf(sInfDriverVer) == 0)
				{
					// The DriverVer line gets today's month, day and year as two-digit fields (the
					// year prints in full) and the kernel driver's file-version text after its
					// first colon. A version without a colon is used whole, because IndexOf
					// returns -1 and the substring starts at 0.
					string driverVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(m_kernelDriverFile).FileVersion;

					int colon = driverVer.IndexOf(':');
					string version = driverVer.Substring(colon+1);
					s = string.Format("DriverVer = {0:d2}/{1:d2}/{2:d2},{3}",
							System.DateTime.Today.Month, System.DateTime.Today.Day, System.DateTime.Today.Year, version);
				}
				else if (sLine.IndexOf(sInfClassGuid2) == 0)
				{
					s = @"ClassGuid = {662B7EC3-EF13-416b-A099-66B87D1B1C9E}";

				}
				else if (sLine.IndexOf(sInfClassGuid3) == 0)
				{
					s = @"KtClassGuid = ""{662B7EC3-EF13-416b-A099-66B87D1B1C9E}""";
				}
				else
				{
					s = sLine;
				}
				sw.WriteLine(s);
				sLine = sr.ReadLine();
			}
			return true;
			}
			finally
			{
				// Both streams close even when a message-box path returns false midway, so a
				// partly written INF is flushed and released.
				sr.Close();
				if (sw != null)
					sw.Close();
			}
		}

		/// <summary>
		/// Writes the same sequences as AddInterruptSequencesToInfFile in INI "name = \"steps\""
		/// form. For example, one detect sequence with a single read gives InterruptDetect0 = "R32
		/// BAR0 0x10;".
		/// </summary>
		private void AddInterruptSequencesToIniFile(StreamWriter sw)
		{
			Steps steps;
			SequenceStep step;
			string s;

			s = String.Format("NumDetectSequences = {0:D}", m_interruptDetectSequences.Count);
			sw.WriteLine(s);
			for (int i = 0; i < m_interruptDetectSequences.Count; i++)
			{
				s = String.Format("InterruptDetect{0:D} = \"", i);
				steps = (Steps)m_interruptDetectSequences[i];
				for (int j = 0; j < steps.ArrayList.Count; j++)
				{
					step = (SequenceStep)steps.ArrayList[j];
					s += StepToString(step);
				}
				s += @"""";
				sw.WriteLine(s);
			}

			s = "InterruptQuiesce = \"";
			steps = m_interruptRemoveSteps;
			for (int i = 0; i < steps.ArrayList.Count; i++)
			{
				step = (SequenceStep)steps.ArrayList[i];
				s += StepToString(step);
			}
			s += @"""";
			sw.WriteLine(s);

			s = "EmergencyDisarm = \"";
			steps = m_interruptFailSafeSteps;
			for (int i = 0; i < steps.ArrayList.Count; i++)
			{
				step = (SequenceStep)steps.ArrayList[i];
				s += StepToString(step);
			}
			s += @"""";
			sw.WriteLine(s);
		}

		/// <summary>
		/// Copies every imported line that contains tag and has an equals sign after its first
		/// character. The match is a plain substring test, so the tag InterruptDetect copies
		/// InterruptDetect0, InterruptDetect1 and so on.
		/// </summary>
		private void WriteImportedIniTagLine(StreamWriter sw, string tag)
		{
			for ( int i = 0; i < importedINIFile.Length; i++)
			{
				if ( (importedINIFile[i].IndexOf(tag) >= 0) && (importedINIFile[i].IndexOf("=") > 0))
				{
					sw.WriteLine(importedINIFile[i]);
				}
			}
		}

		/// <summary>
		/// Chooses the page after the ID and ACR pages by priority: DMA setup if DMA interrupts are
		/// used, else interrupt detection, else geographic address, else the model-name page.
		/// </summary>
		private void GetNewPage(ActiproSoftware.Windows.Controls.Wizard.WizardSelectedPageChangeEventArgs e)
		{
			if (cbDmaInterrupts.IsChecked == true)
			{
				e.NewSelectedPage = Page_KeysightDma;
			}
			else if (cbNonDmaInterrupts.IsChecked == true)
			{
				e.NewSelectedPage = Page_InterruptDetect;
			}
			else if (cbDevHasGeoAddrLines.IsChecked == true)
			{
                e.NewSelectedPage = Page_GeographicalAddress;
			}
			else
			{
				e.NewSelectedPage = Page_ModelNameAndPath;
			}
		}


		// User has changed from page to another with Back or Next or Cancel or Help
		private void wizard_SelectedPageChanging(object sender, ActiproSoftware.Windows.Controls.Wizard.WizardSelectedPageChangeEventArgs e)
		{
			// Central page-change handler. It blocks all navigation while prerequisites are
			// missing, validates the page being left, may redirect through e.NewSelectedPage or
			// cancel, then moves the shared step grid and prepares the page being entered. Every
			// cancelling branch returns early, so the grid moves only on a change that goes ahead.
			bool isNext = true;  // Back = false, Next = true

			try
			{
				if (FoundPrerequisites == false)
				{
					e.Cancel = true;
					return;
				}
				// The Progression flag marks Next. Any other change, such as Back, counts as not
				// going forward and skips the forward-only checks below.
				if ((int)(e.SelectionFlags & ActiproSoftware.Windows.Controls.Wizard.WizardSelectionFlags.Progression) != 0)
				{
					isNext = true;
				}
				else
				{
					isNext = false;
				}

				// Checked when leaving the welcome page in either direction, so no later page, and
				// none of the HKLM writes, can be reached without administrator rights.
				if (e.OldSelectedPage == Page_Welcome)
				{
					// verify that application is running with administrator privilege
					if (!IsRunAsAdmin())
					{
						System.Windows.MessageBox.Show("Must run Wizard as Administrator");
						e.Cancel = true;  // stay on this page
						return;
					}
				}
				else if (e.OldSelectedPage == Page_SpecifyDevice)
				{
					if (isNext)
					{
						if (m_IsForKeysightUsers)
						{
							mtbVendorID.Text = m_KeysightVendorID;
							mtbVendorID.IsEnabled = false;
							mtbVendorName.Text = m_KeysightVendorName;
							mtbVendorName.IsEnabled = false;
							// redundant, could just enter the Dma Page here
							if ((cbDmaInterrupts.IsChecked == false) &&
								(cbNonDmaInterrupts.IsChecked == false))
							{
								e.NewSelectedPage = Page_VendorID_DeviceID;
							}
							if ((cbDmaInterrupts.IsChecked == false) &&
								cbNonDmaInterrupts.IsChecked == true &&
								cbNonDmaIntUsesKeysightRegisters.IsChecked == false)
							{
								e.NewSelectedPage = Page_VendorID_DeviceID;
							}
							if (( cbDmaInterrupts.IsChecked == false)       &&
								 cbNonDmaInterrupts.IsChecked == true       &&
								  cbNonDmaIntUsesKeysightRegisters.IsChecked == true)
							 {
								// Only the checkbox captions change here. The checkboxes
								// themselves keep their states and their mutual-exclusion
								// handlers.
								cbSeparateDmaInt.Content = "General purpose interrupts use the INTSTAT register definition";
								cbCombinedDmaGpInt.Content = "General purpose interrupts use the DMA__GP__INTSTAT register definition";
							}
							if (cbDmaInterrupts.IsChecked == true &&
								cbNonDmaInterrupts.IsChecked == false)
							{
								cbSeparateDmaInt.Content = "DMA interrupts use the DMAINTSTAT register definition";
								cbCombinedDmaGpInt.Content = "DMA interrupts use the DMA__GP__INTSTAT register definition";
							}
							if (cbDmaInterrupts.IsChecked == true &&
								cbNonDmaInterrupts.IsChecked == true)
							{
								cbSeparateDmaInt.Content = "Non-DMA and DMA interrupts use separate INTSTAT and DMAINTSTAT register sets";
								cbCombinedDmaGpInt.Content = "Non-DMA and DMA interrupts use the combined DMA__GP__INSTAT register set";
							}
						}
						else
						{
							e.NewSelectedPage = Page_VendorID_DeviceID;
						}
					}
				}
				else if (e.OldSelectedPage == Page_SpecifyInterruptRegisterType)
				{
					//
					// This affects wizard pages on Page_KeysightDma and Page_UsesKeysightInterruptStatus
					//
					if (isNext)
					{
						// accepts cbSeparateDmaInt or cbCombinedDmaGpInt
						if (cbCombinedDmaGpInt.IsChecked == false &&
							cbSeparateDmaInt.IsChecked == false &&
							cbMultipleMSI.IsChecked == false &&
							cbXilinxInt.IsChecked == false)
						{
							// One of the four mutually exclusive register-type checkboxes must be
							// on to continue.
							System.Windows.Forms.MessageBox.Show("You must choose an interrupt register definition.");
							Repaint();
							e.NewSelectedPage = Page_SpecifyInterruptRegisterType;
							e.Cancel = true;
							return;
						}
						// These headers carry over to the DMA and interrupt-status pages. With
						// multiple MSI the last block wins, though the checkbox handlers normally
						// keep only one of these checked.
						if (cbCombinedDmaGpInt.IsChecked == true)
						{
							gbxDmaIntStatLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
							gbxInterruptStatusLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
							Page_UsesKeysightInterruptStatus.Description = "Specify location of the combined DMA/General-Purpose interrupt register (DMA interrupts are not used).";
						}
						if (cbSeparateDmaInt.IsChecked == true)
						{
							gbxDmaIntStatLocation.Header = "DMA Interrupt Status Register location";
							gbxInterruptStatusLocation.Header = "Interrupt Status Register location";
							Page_UsesKeysightInterruptStatus.Description = "Specify location of general purpose (non-DMA) interrupt register.";
						}
						if (cbMultipleMSI.IsChecked == true)
						{
							gbxDmaIntStatLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
							gbxInterruptStatusLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
						}
					}
				}
				else if (e.OldSelectedPage == Page_VendorID_DeviceID)
				{
					if (isNext)
					{
						// Checks run in this order and the first failure stops navigation, so the
						// user fixes one field at a time.
						if (mtbVendorID.Text == string.Empty)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a 16-bit Vendor ID (4 hex digits)");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						if (mtbVendorName.Text == m_defaultVendorName)
						{
							System.Windows.Forms.MessageBox.Show("You must change the Vendor Name");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						if (mtbDeviceID.Text == string.Empty)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a 16-bit Device ID (4 hex digits)");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						if (mtbDeviceModelName.Text == "ModelName")
						{
							System.Windows.Forms.MessageBox.Show("You must change the Model Name");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						if (mtbVendorName.Text.Trim().Length < 1)
						{
							System.Windows.Forms.MessageBox.Show("You must enter Vendor Name >= 1 characters");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						if (mtbDeviceModelName.Text.Trim().Length < 1)
						{
							System.Windows.Forms.MessageBox.Show("You must enter Device Model Name >= 1 characters");
							Repaint();
							e.NewSelectedPage = Page_VendorID_DeviceID;
							e.Cancel = true;
							return;
						}
						// Only a warning. Navigation continues after the message box.
						if (mtbVendorID.Text.ToUpper() == m_KeysightVendorID ||
							mtbVendorName.Text.ToUpper().Contains("KEYSIGHT") ||
							mtbVendorName.Text.ToUpper().Contains("AGILENT"))
						{
							System.Windows.Forms.MessageBox.Show("If you are a Keysight module developer creating files for an Keysight module, use the internal KtModularDriverWizard.exe.");
							Repaint();
						}
						// With subsystem information checked, the wizard's default next page
						// stands. Otherwise the subsystem page is skipped and the ACR page or
						// GetNewPage decides.
						if (cbUseSubsystemInfo.IsChecked == false)
						{
							if (cbUsesAcrs.IsChecked == true)
							{
								e.NewSelectedPage = Page_SpecifyAcrLocation;
							}
							else
							{
								GetNewPage(e);
							}
						}
					}
				}
				else if (e.OldSelectedPage == Page_Subsystem_VendorID_Subsystem_ID)
				{
					if (isNext)
					{
						if (mtbSubVendorID.Text == string.Empty)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a 16 bit Subsystem Vendor ID value (4 hex digits)");
							Repaint();
							e.NewSelectedPage = Page_Subsystem_VendorID_Subsystem_ID;
							e.Cancel = true;
							return;
						}
						if (mtbSubsystemID.Text == string.Empty)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a 16 bit Subsystem ID value (4 hex digits)");
							Repaint();
							e.NewSelectedPage = Page_Subsystem_VendorID_Subsystem_ID;
							e.Cancel = true;
							return;
						}
						// This compares the subsystem vendor ID, but still the main vendor name,
						// with the built-in vendor values. It is a warning only.
						if (mtbSubVendorID.Text.ToUpper() == m_KeysightVendorID ||
							mtbVendorName.Text.ToUpper().Contains("KEYSIGHT") ||
							mtbVendorName.Text.ToUpper().Contains("AGILENT"))
						{
							System.Windows.Forms.MessageBox.Show("If you are a Keysight module developer creating files for an Keysight module, use the internal KtModularDriverWizard.exe.");
							Repaint();
						}
						if (cbUsesAcrs.IsChecked == true)
						{
							e.NewSelectedPage = Page_SpecifyAcrLocation;
						}
						else
						{
							GetNewPage(e);
						}
					}
				}
				else if (e.OldSelectedPage == Page_SpecifyAcrLocation)
				{
					if (isNext)
					{
						GetNewPage(e);
					}
				}
				else if (e.OldSelectedPage == Page_KeysightDma)
				{
					if (isNext == true)
					{
						if (string.IsNullOrEmpty(mtbDmaInterruptStatusOffset.Text))
						{
							System.Windows.Forms.MessageBox.Show("You must enter a valid DMA Interrupt Status Offset value (>= 1 hex digit)");
							Repaint();
							e.NewSelectedPage = e.OldSelectedPage;
							e.Cancel = true;
							return;
						}
						// Trimming and checking again rejects an offset made only of spaces, which
						// the null-or-empty test above lets through.
						mtbDmaInterruptStatusOffset.Text = mtbDmaInterruptStatusOffset.Text.Trim();
						if (mtbDmaInterruptStatusOffset.Text.Length < 1)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a valid DMA Interrupt Status Offset value (>= 1 hex digit)");
							Repaint();
							e.NewSelectedPage = e.OldSelectedPage;
							e.Cancel = true;
							return;
						}
						// After the DMA page, non-DMA interrupts go to the interrupt-status page.
						// Otherwise routing skips to geographic address or the model-name page.
						if (cbNonDmaInterrupts.IsChecked == true)
						{
							e.NewSelectedPage = Page_UsesKeysightInterruptStatus;
						}
						else
						{
							if (cbDevHasGeoAddrLines.IsChecked == true)
							{
                                e.NewSelectedPage = Page_GeographicalAddress;
							}
							else
							{
								e.NewSelectedPage = Page_ModelNameAndPath;
							}
						}
					}
				}
				else if (e.OldSelectedPage == Page_UsesKeysightInterruptStatus)
				{
					if (isNext == true)
					{
						if (mtbInterruptStatusOffset.Text.Length < 1)
						{
							System.Windows.Forms.MessageBox.Show("You must enter a valid Status Offset value (>= 1 hex digit)");
							Repaint();
							e.NewSelectedPage = Page_UsesKeysightInterruptStatus;
							e.Cancel = true;
							return;
						}
						// When non-DMA interrupts use the built-in registers, no custom detect,
						// remove or fail-safe sequences are needed, so those pages are skipped.
						if (cbNonDmaIntUsesKeysightRegisters.IsChecked == true)
						{
							if (cbDevHasGeoAddrLines.IsChecked == true)
							{
                                e.NewSelectedPage = Page_GeographicalAddress;
							}
							else
							{
								e.NewSelectedPage = Page_ModelNameAndPath;
							}
						}
						else
						{
							e.NewSelectedPage = Page_InterruptDetect;
						}
					}
				}
				else if (e.OldSelectedPage == Page_InterruptDetect)
				{
					// make sure Interrupt Sequence is specified
					if (isNext == true)
					{
						// Only the sequence currently shown is checked. Other detect sequences in
						// m_interruptDetectSequences are not examined here.
						if (m_interruptDetectSteps.ArrayList.Count == 0)
						{
							System.Windows.Forms.MessageBox.Show("You must specify an interrupt detect sequence, and one step must be either a Compare or a NotEqualsCompare");
							Repaint();
							e.Cancel = true;
							return;
						}
						SequenceStep step;
						bool FoundCompare = false;
						for (int i = 0; i < m_interruptDetectSteps.ArrayList.Count; i++)
						{
							step = (SequenceStep)m_interruptDetectSteps.ArrayList[i];
							if (step.AccessType == SequenceStepAccessType.Compare || step.AccessType == SequenceStepAccessType.NotEqualsCompare)
							{
								FoundCompare = true;
								break;
							}
						}
						if (FoundCompare == false)
						{
							System.Windows.Forms.MessageBox.Show("At least one step in an interrupt detect sequence must be a Compare or NotEqualsCompare");
							Repaint();
							e.Cancel = true;
							return;
						}
					}
				}
				else if (e.OldSelectedPage == Page_InterruptFailSafe)
				{
					if (isNext)
					{
						if (cbDevHasGeoAddrLines.IsChecked == true)
						{
                            e.NewSelectedPage = Page_GeographicalAddress;
						}
						else
						{
							e.NewSelectedPage = Page_ModelNameAndPath;
						}
					}
				}
				else if (e.OldSelectedPage == Page_ModelNameAndPath)
				{
					if (isNext)
					{
						// Validation runs first so the INF path is known writable, then all output
						// files are written. Success jumps to the files-created page.
						if (ValidateModelNameAndPath() == false)
						{
							e.NewSelectedPage = Page_ModelNameAndPath;
							e.Cancel = true;
							return;
						}

						if (CreateFiles() == false)
						{
							e.NewSelectedPage = Page_ModelNameAndPath;
							e.Cancel = true;
							return;
						}
						e.NewSelectedPage = Page_FilesCreated;
					}
				}
				else if (e.OldSelectedPage == Page_GeographicalAddress)
				{
					// Only Next is blocked by an empty geographic-address sequence. Back is always
					// allowed.
					if (isNext && m_readGeographicAddressSteps.ArrayList.Count == 0)
					{
						System.Windows.MessageBox.Show("If device has Geographical Address lines, you must enter a step to read the Geographical Address");
						e.Cancel = true;
						return;
					}
				}
				else if (e.OldSelectedPage == Page_FilesCreated)
				{
					// While the DPInst process is still running, the user cannot leave this page
					// in either direction. Once it has exited, the flag clears and navigation is
					// no longer blocked.
					if (m_DPInstStarted)
					{
						if (pDPInst.HasExited)
						{
							m_DPInstStarted = false;
						}
						else
						{
							System.Windows.MessageBox.Show("DPInst has not yet finished. You may have to navigate through the Windows Found New Hardware Wizard.");
							e.Cancel = true;
							return;
						}
					}
				}
				// setup Steps for next page and clean up old page
				if (e.OldSelectedPage == Page_InterruptDetect && e.NewSelectedPage != e.OldSelectedPage)
				{
					DepopulateGrid(gridInterruptDetect);
                }
				else if (e.OldSelectedPage == Page_InterruptRemove && e.NewSelectedPage != e.OldSelectedPage)
				{
					DepopulateGrid(gridInterruptRemove);
				}
				else if (e.OldSelectedPage == Page_InterruptFailSafe && e.NewSelectedPage != e.OldSelectedPage)
				{
					DepopulateGrid(gridInterruptFailSafe);
				}
				else if (e.OldSelectedPage == Page_GeographicalAddress && e.NewSelectedPage != e.OldSelectedPage)
				{
					DepopulateGrid(gridGeographicalAddress);
				}

				if (e.NewSelectedPage == Page_InterruptDetect && e.NewSelectedPage != e.OldSelectedPage)
				{
					PopulateGrid(gridInterruptDetect);
					// Entering a step page also points m_stepsBeingEdited at that page's list, so
					// add, delete, click and scroll act on the list now shown.
					m_stepsBeingEdited = m_interruptDetectSteps;
					UpdateGridTextBlocks(m_interruptDetectSteps);
				}
				else if (e.NewSelectedPage == Page_InterruptRemove && e.NewSelectedPage != e.OldSelectedPage)
				{
					PopulateGrid(gridInterruptRemove);
					m_stepsBeingEdited = m_interruptRemoveSteps;
					UpdateGridTextBlocks(m_interruptRemoveSteps);
				}
				else if (e.NewSelectedPage == Page_InterruptFailSafe && e.NewSelectedPage != e.OldSelectedPage)
				{
					PopulateGrid(gridInterruptFailSafe);
					m_stepsBeingEdited = m_interruptFailSafeSteps;
					UpdateGridTextBlocks(m_interruptFailSafeSteps);
				}
				else if (e.NewSelectedPage == Page_GeographicalAddress && e.NewSelectedPage != e.OldSelectedPage)
				{
					PopulateGrid(gridGeographicalAddress);
					m_stepsBeingEdited = m_readGeographicAddressSteps;
					UpdateGridTextBlocks(m_readGeographicAddressSteps);
				}
				else if (e.NewSelectedPage == Page_ModelNameAndPath)
				{
					// The model page shows bare file names. UpdateStorageLocationPaths puts full
					// paths into the two driver-name boxes again whenever the model name or
					// directory changes.
					tbNewKernelDriverName.Text  = mtbFileNamePrefix.Text + ".sys";
					tbNewKernelDriverX64Name.Text = mtbFileNamePrefix.Text + "X64.sys";
					tbNewKernelDriverResources.Text = mtbFileNamePrefix.Text + "Resources.dll";
					tbNewInfName.Text           = mtbFileNamePrefix.Text + ".inf";
				}
				else if (e.NewSelectedPage == Page_FilesCreated)
				{
					tbKernelDriverName.Text  = tbNewKernelDriverName.Text + "  <== Keysight generic kernel driver";
					tbKernelDriverX64Name.Text = tbNewKernelDriverX64Name.Text + "  <== Keysight generic kernel driver ";
					tbKernelDriverResources.Text = tbNewKernelDriverResources.Text;
					tbInfName.Text           = tbNewInfName.Text;
					// The text names the registry location that btnAddRegistryEntry_Click writes
					// to, built from the vendor and model names.
					tbAddRegistryEntry.Text  = string.Format("Click to add a \"Library = KtPXIePMu.dll\" registry value in HKLM\\Software\\PXISA\\Services\\{0}\\{1}",
                                                             mtbVendorName.Text, mtbDeviceModelName.Text);
					tbInstallKernelDriver.Text = string.Format("Click to use DPInst to install the kernel driver module. If you need to uninstall, you can run DPInst /u {0}.inf",
						                            mtbFileNamePrefix.Text);
				}
				else if (e.NewSelectedPage == Page_Last)
				{
					// The reboot button appears only if the registry value was added or DPInst was
					// started during this run.
					if (m_AddedRegistryKeyOrRanDPInst)
					{
						btnRebootNow.Visibility = Visibility.Visible;
						tbRebootNow.Visibility = Visibility.Visible;
						Page_Last.Description = "Click on \"Reboot now\" for the changes to take effect.";
					}
					else
					{
						btnRebootNow.Visibility = Visibility.Collapsed;
						tbRebootNow.Visibility = Visibility.Collapsed;
						Page_Last.Description = "Click on Finish.";
					}


				}
			}
			catch (Exception exc)
			{
				// An exception is shown and, when it comes from going forward on the model page
				// (for example, file creation), the user stays on that page. Other exceptions let
				// the change proceed.
				System.Windows.MessageBox.Show(exc.Message);
				if (e.OldSelectedPage == Page_ModelNameAndPath && isNext)
				{
					e.NewSelectedPage = Page_ModelNameAndPath;
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Removes the selected step of the given list and clears the selection, because no
		/// neighbouring step is chosen automatically. With no selection, an empty list, or a
		/// selection past the end, nothing is removed; the last case only clears the stale
		/// selection. IdxMappedToRow1 is kept, and UpdateGridTextBlocks blanks rows past the new
		/// end.
		/// </summary>
		void DeleteStep(Steps steps)
		{
			if (steps.SelectedMapIdx == -1)
			{
				UpdateGridTextBlocks(steps);
				return;
			}
			if (steps.ArrayList.Count == 0)
			{
				UpdateGridTextBlocks(steps);
				return;
			}
			if (steps.SelectedMapIdx > (steps.ArrayList.Count-1))
			{
				steps.SelectedMapIdx = -1;
				UpdateGridTextBlocks(steps);
				return;
			}
			steps.ArrayList.RemoveAt(steps.SelectedMapIdx);
			steps.SelectedMapIdx = -1;		// we don't know which was erased in middle of list
			UpdateGridTextBlocks(steps);

		}

		/// <summary>
		/// Add and edit buttons store the target list and operation before opening the dialog,
		/// because AddStep reads m_stepsBeingEdited and m_StepOperation when the dialog hands back
		/// its step.
		/// </summary>
		private void btnInterruptDetectAddStepBefore_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptDetectSteps;
			m_StepOperation = StepOperation.AddStepBefore;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;
		}

		private void btnInterruptDetectAddStepAfter_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptDetectSteps;
			m_StepOperation = StepOperation.AddStepAfter;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		/// <summary>
		/// Edit passes the existing step object itself to the dialog. AddStep with EditStep then
		/// only redraws the grid. No step selected, or an empty list, makes the button do nothing.
		/// </summary>
		private void btnInterruptDetectEditStep_Click(object sender, RoutedEventArgs e)
		{
			if (m_interruptDetectSteps.SelectedMapIdx < 0)
				return;
			if (m_interruptDetectSteps.ArrayList.Count == 0)
				return;
			SequenceStep step = (SequenceStep)m_interruptDetectSteps.ArrayList[m_interruptDetectSteps.SelectedMapIdx];
			m_stepsBeingEdited = m_interruptDetectSteps;
			m_StepOperation = StepOperation.EditStep;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		/// <summary>
		/// Each page's delete button passes its own list, so deletion does not depend on
		/// m_stepsBeingEdited.
		/// </summary>
		private void btnInterruptDetectDeleteStep_Click(object sender, RoutedEventArgs e)
		{
			DeleteStep(m_interruptDetectSteps);
		}

		/// <summary>
		/// A new sequence may be started only when the current one ends with a Compare or
		/// NotEqualsCompare. The empty Steps is appended, the grid is cleared, and a "Sequence n"
		/// item is added and selected. For example, items Sequence 0 and Sequence 1 gain Sequence
		/// 2. The selection change then makes the new list current through
		/// lbInterruptDetectSequence_SelectionChanged.
		/// </summary>
		private void btnInterruptDetectAddSequence_Click(object sender, RoutedEventArgs e)
		{
			if (m_interruptDetectSteps.ArrayList.Count == 0)
			{
				System.Windows.Forms.MessageBox.Show("Cannot add sequence until existing sequence has either a Compare or a NotEqualsCompare");
				Repaint();
				return;
			}
			SequenceStep step = (SequenceStep)m_interruptDetectSteps.ArrayList[m_interruptDetectSteps.ArrayList.Count-1];
			if (!(step.AccessType == SequenceStepAccessType.Compare || step.AccessType == SequenceStepAccessType.NotEqualsCompare))
			{
				System.Windows.Forms.MessageBox.Show("last step in an interrupt detect sequence must be either a Compare or a NotEqualsCompare");
				Repaint();
				return;
			}
			Steps steps = new Steps();
			m_interruptDetectSequences.Add(steps);
			for (int r = 1; r < nRows; r++)
			{
				for (int c = 0; c < nColumns; c++)
				{
					tb[r, c].Text = "";
				}
			}
			UpdateGridTextBlocks(steps);
			lbInterruptDetectSequence.Items.Add(string.Format("Sequence {0:D}", lbInterruptDetectSequence.Items.Count));
			lbInterruptDetectSequence.SelectedIndex = lbInterruptDetectSequence.Items.Count - 1;
			lbInterruptDetectSequence.ScrollIntoView(lbInterruptDetectSequence.Items[lbInterruptDetectSequence.SelectedIndex]);

		}

		/// <summary>
		/// Sequence 0 can never be removed. Removal shifts later sequences down and renames their
		/// items to match their new indexes. For example, removing 1 from 0-3 leaves items 0-2,
		/// with the old Sequence 2 shown as Sequence 1. The selection then moves to the preceding
		/// sequence or to 0.
		/// </summary>
		private void btnInterruptDetectRemoveSequence_Click(object sender, RoutedEventArgs e)
		{
			int idx = lbInterruptDetectSequence.SelectedIndex;
			if (idx == 0)
			{
				System.Windows.Forms.MessageBox.Show("Can not remove Sequence 0");
				Repaint();
				return;
			}
			if (lbInterruptDetectSequence.Items.Count == 1)
			{
				System.Windows.Forms.MessageBox.Show("Can not remove Sequence 0");
				Repaint();
				return;
			}
			m_interruptDetectSequences.RemoveAt(idx);
			lbInterruptDetectSequence.Items.RemoveAt(idx);
			for (int i = idx; i < lbInterruptDetectSequence.Items.Count; i++)
			{
				lbInterruptDetectSequence.Items[i] = "Sequence " + i.ToString();
			}
			if (lbInterruptDetectSequence.SelectedIndex > 0)
			{
				lbInterruptDetectSequence.SelectedIndex = idx-1;
			}
			else
			{
				lbInterruptDetectSequence.SelectedIndex = 0;

			}
			lbInterruptDetectSequence.ScrollIntoView(lbInterruptDetectSequence.Items[lbInterruptDetectSequence.SelectedIndex]);
		}

		/// <summary>
		/// The remove-step page uses the same dialog as detection, with StepType.InterruptQuisce
		/// passed through as the step kind.
		/// </summary>
		private void btnInterruptRemoveAddStepBefore_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptRemoveSteps;
			m_StepOperation = StepOperation.AddStepBefore;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}
		private void btnInterruptRemoveAddStepAfter_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptRemoveSteps;
			m_StepOperation = StepOperation.AddStepAfter;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnInterruptRemoveEditStep_Click(object sender, RoutedEventArgs e)
		{
			if (m_interruptRemoveSteps.SelectedMapIdx < 0)
				return;
			if (m_interruptRemoveSteps.ArrayList.Count == 0)
				return;
			SequenceStep step = (SequenceStep)m_interruptRemoveSteps.ArrayList[m_interruptRemoveSteps.SelectedMapIdx];
			m_stepsBeingEdited = m_interruptRemoveSteps;
			m_StepOperation = StepOperation.EditStep;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnInterruptRemoveDeleteStep_Click(object sender, RoutedEventArgs e)
		{
			DeleteStep(m_interruptRemoveSteps);
		}

		/// <summary>
		/// The fail-safe page follows the same pattern with StepType.FailSafe and
		/// m_interruptFailSafeSteps.
		/// </summary>
		private void btnInterruptFailSafeAddStepBefore_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptFailSafeSteps;
			m_StepOperation = StepOperation.AddStepBefore;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.FailSafe, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnInterruptFailSafeAddStepAfter_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_interruptFailSafeSteps;
			m_StepOperation = StepOperation.AddStepAfter;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.FailSafe, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnInterruptFailSafeEditStep_Click(object sender, RoutedEventArgs e)
		{
			if (m_interruptFailSafeSteps.SelectedMapIdx < 0)
				return;
			if (m_interruptFailSafeSteps.ArrayList.Count == 0)
				return;
			SequenceStep step = (SequenceStep)m_interruptFailSafeSteps.ArrayList[m_interruptFailSafeSteps.SelectedMapIdx];
			m_stepsBeingEdited = m_interruptFailSafeSteps;
			m_StepOperation = StepOperation.EditStep;
			WindowSpecifyStepWithMask w = new WindowSpecifyStepWithMask(this, StepType.FailSafe, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnInterruptFailSafeDeleteStep_Click(object sender, RoutedEventArgs e)
		{
			DeleteStep(m_interruptFailSafeSteps);
		}

		/// <summary>
		/// Geographic-address steps use their own dialog and start as a Read. StringToStep maps the
		/// M letter in these steps to MaskedReadOfGeoAddr.
		/// </summary>
		private void btnGeoAddrAddStepBefore_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_readGeographicAddressSteps;
			m_StepOperation = StepOperation.AddStepBefore;
			step.AccessType = SequenceStepAccessType.Read;
			WindowSpecifyGeoAddrStep w = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}
		private void btnGeoAddrAddStepAfter_Click(object sender, RoutedEventArgs e)
		{
			SequenceStep step = new SequenceStep();
			m_stepsBeingEdited = m_readGeographicAddressSteps;
			m_StepOperation = StepOperation.AddStepAfter;
			step.AccessType = SequenceStepAccessType.Read;
			WindowSpecifyGeoAddrStep w = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnGeoAddrEditStep_Click(object sender, RoutedEventArgs e)
		{
			if (m_readGeographicAddressSteps.SelectedMapIdx < 0)
				return;
			if (m_readGeographicAddressSteps.ArrayList.Count == 0)
				return;
			SequenceStep step = (SequenceStep)m_readGeographicAddressSteps.ArrayList[m_readGeographicAddressSteps.SelectedMapIdx];
			m_stepsBeingEdited = m_readGeographicAddressSteps;
			m_StepOperation = StepOperation.EditStep;
			WindowSpecifyGeoAddrStep w = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, step);
			w.Visibility = Visibility.Visible;
			this.IsEnabled = false;		// disable parent window while child is editing
		}

		private void btnGeoAddrDeleteStep_Click(object sender, RoutedEventArgs e)
		{
			DeleteStep(m_readGeographicAddressSteps);
		}

		/// <summary>
		/// Maps a clicked display row (1-7) to list index IdxMappedToRow1 + row - 1 and selects it.
		/// For example, with the view scrolled to 2, clicking row 3 selects step 4. Clicking the
		/// row already selected, or a blank row past the last step, changes nothing.
		/// </summary>
		private void ProcessMouseDownClickOnGridRow(int row)
		{
			Steps steps = m_stepsBeingEdited;
			if (steps.SelectedMapIdx == steps.IdxMappedToRow1 + (row-1))
			{
				// do nothing;
			}
			else
			{
				int proposedMapIdx = steps.IdxMappedToRow1 + (row-1);
				if (proposedMapIdx >= steps.ArrayList.Count)
					return;
				steps.SelectedMapIdx = proposedMapIdx;
				UpdateGridTextBlocks(steps);
			}
		}

		private void Row1_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(1);
		}

		private void Row2_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(2);
		}

		private void Row3_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(3);
		}

		private void Row4_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(4);
		}

		private void Row5_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(5);
		}

		private void Row6_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(6);
		}

		private void Row7_MouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			ProcessMouseDownClickOnGridRow(7);
		}

		/// <summary>
		/// Scrolls one step only when the list holds more than seven and the last step is not yet
		/// on row 7. For example, 10 steps let IdxMappedToRow1 reach at most 3, showing steps 3-9.
		/// </summary>
		private void ShiftLogicalViewDown()
		{
			Steps steps = m_stepsBeingEdited;
			if (steps.ArrayList.Count <= nDisplayRows)
			{
				return;
			}
			if (steps.ArrayList.Count > (steps.IdxMappedToRow1 + nDisplayRows))
			{
				steps.IdxMappedToRow1++;
			}
			UpdateGridTextBlocks(steps);
		}

		/// <summary>
		/// Scrolls up one step until step 0 is back on row 1. Lists of seven or fewer never scroll.
		/// </summary>
		private void ShiftLogicalViewUp()
		{
			Steps steps = m_stepsBeingEdited;
			if (steps.ArrayList.Count <= nDisplayRows)
			{
				return;
			}
			if (steps.IdxMappedToRow1 >= 1)
			{
				steps.IdxMappedToRow1--;
			}
			UpdateGridTextBlocks(steps);
		}

		/// <summary>
		/// A negative Delta, wheel turned toward the user, moves the view down the list.
		/// </summary>
		private void Grid_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			if (e.Delta < 0)
				ShiftLogicalViewDown();
			else
				ShiftLogicalViewUp();
		}

		/// <summary>
		/// Arrow keys scroll the view but do not change the selected step.
		/// </summary>
		private void Grid_KeyDown(object sender, KeyEventArgs e)
		{
			if ( e.Key == Key.Down )
				ShiftLogicalViewDown();
			else if ( e.Key == Key.Up)
				ShiftLogicalViewUp();
		}

		/// <summary>
		/// Starts in the current output directory if it exists, else the documents folder. A
		/// confirmed choice replaces the directory, and the driver path boxes are rebuilt from it.
		/// </summary>
		private void btnINFDirBrowse_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.Description = "Select folder (directory) to place the .INF file";
			if (Directory.Exists(tbDirName.Text))
			{
				dlg.SelectedPath = tbDirName.Text;
			}
			else
			{
				dlg.SelectedPath = m_UserDocumentsDir;
			}
			System.Windows.Forms.DialogResult dr = dlg.ShowDialog();
			if (dr == System.Windows.Forms.DialogResult.OK)
			{
				tbDirName.Text = dlg.SelectedPath;
				UpdateStorageLocationPaths();
			}
		}

		/// <summary>
		/// Opens a file dialog in the output directory. The chosen file is not acted on here.
		/// </summary>
		private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			dlg.InitialDirectory = tbDirName.Text;
			dlg.ShowDialog();
		}

		/// <summary>
		/// Parses the text as base 16. Text that is not hex, or too large for Int32, makes
		/// Convert.ToInt32 throw inside this handler.
		/// </summary>
		private void mtbInterruptStatusOffset_TextChanged(object sender, RoutedEventArgs e)
		{
			if (mtbInterruptStatusOffset.Text != string.Empty)
			{
				int i = Convert.ToInt32(mtbInterruptStatusOffset.Text, 16);
			}
		}

		/// <summary>
		/// Same hex parse as the status-offset box, skipped for empty text.
		/// </summary>
		private void mtbDmaInterruptStatusOffset_TextChanged(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(mtbDmaInterruptStatusOffset.Text) ||
				(mtbDmaInterruptStatusOffset.Text.Length < 1) )
				return;
			int i = Convert.ToInt32(mtbDmaInterruptStatusOffset.Text, 16);
		}

		/// <summary>
		/// Compares subkey names case-insensitively, like the registry itself, by lower-casing both
		/// sides. For example, "pxisa" matches an existing "PXISA".
		/// </summary>
		private bool SubKeyExists(Microsoft.Win32.RegistryKey regKey, string subKeyName)
		{
			string[] names = regKey.GetSubKeyNames();
			bool keyExists = false;
			foreach (var eachName in names)
			{
				if (eachName.ToLower() == subKeyName.ToLower())
				{
					keyExists = true;
					break;
				}
			}
			return keyExists;
		}

		/// <summary>
		/// Registers the module under HKLM ...\PXISA\Services\Peripheral
		/// Modules\&lt;vendor&gt;\&lt;model&gt; with a Version value and, unless a value whose name
		/// starts with "library" already exists, a Library value holding the module driver DLL
		/// path. The DLL path comes from the vendor's PXISA key when present, else a default under
		/// Common Files.
		/// </summary>
		private void btnAddRegistryEntry_Click(object sender, RoutedEventArgs e)
		{
			string swByNames = "Software";
			string KeysightPeripheralModuleDriverPath = "PeripheralModuleDriverPath";
			string PModuleDriverPath = null;

			string swByNames64 = @"Software\Wow6432Node";
			string defaultDllPath = @"C:\Program Files\Common Files\Keysight\PXI\Drivers\KtPXIePMu.dll";
			// A 64-bit process on OS major version 6 or later writes under Wow6432Node and points
			// at the x86 Program Files copy of the DLL.
			if ((System.Environment.OSVersion.Version.Major >= 6) && (IntPtr.Size == 8))
			{
				swByNames = swByNames64;
				defaultDllPath = @"C:\Program Files (x86)\Common Files\Keysight\PXI\Drivers\KtPXIePMu.dll";
			}
			try
			{
				// Any failure while reading the configured path, including a missing key, falls
				// back to the default DLL path.
				Microsoft.Win32.RegistryKey ktDllPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
					swByNames + @"\PXISA\CurrentVersion\Keysight Technologies", false);
				if (ktDllPath != null)
				{
					PModuleDriverPath = (string)ktDllPath.GetValue(KeysightPeripheralModuleDriverPath, defaultDllPath);
					ktDllPath.Close();
				}
				else
				{
					PModuleDriverPath = defaultDllPath;
				}
			}
			catch
			{
				PModuleDriverPath = defaultDllPath;
			}

			// The key chain is created one level at a time, each level opened writable, checked
			// with SubKeyExists and created if absent. Every later OpenSubKey therefore finds its
			// parent.
			Microsoft.Win32.RegistryKey swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(swByNames, true);
			if (!SubKeyExists(swByName, "PXISA"))
			{
				swByName.CreateSubKey("PXISA");
			}
			swByName.Close();

			swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(swByNames + @"\PXISA", true);
			if (!SubKeyExists(swByName, "Services"))
			{
				swByName.CreateSubKey("Services");
			}
			swByName.Close();

			swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(swByNames + @"\PXISA\Services", true);
			if (!SubKeyExists(swByName, "Peripheral Modules"))
			{
				swByName.CreateSubKey("Peripheral Modules");
			}
			swByName.Close();

			swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(swByNames + @"\PXISA\Services\Peripheral Modules", true);
			if (!SubKeyExists(swByName, mtbVendorName.Text))
			{
				swByName.CreateSubKey(mtbVendorName.Text);
			}
			swByName.Close();

			swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(swByNames + @"\PXISA\Services\Peripheral Modules\" + mtbVendorName.Text, true);
			if (!SubKeyExists(swByName, mtbDeviceModelName.Text))
			{
				swByName.CreateSubKey(mtbDeviceModelName.Text);
			}
			swByName.Close();

			string pXIeModulePathText = swByNames + @"\PXISA\Services\Peripheral Modules\" +
						mtbVendorName.Text + @"\" + mtbDeviceModelName.Text;
			swByName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pXIeModulePathText, true);
			string[] names = swByName.GetValueNames();
			bool libraryValueAlreadyExists = false;
			for (int i = 0; i < names.Length; i++)
			{
				// Any value whose name starts with "library", in any case, counts as existing, and
				// an existing one is not overwritten.
				if (names[i].ToLower().IndexOf("library") == 0)
				{
					libraryValueAlreadyExists = true;
				}
			}
			// Version is written on every click, whether or not Library is added.
			swByName.SetValue("Version", 0x00010000);
			string s = "Registry string value HKLM\\" + pXIeModulePathText + "\\";
			if (libraryValueAlreadyExists)
			{
				System.Windows.MessageBox.Show("\"Library\" value already exists.");
			}
			else
			{
				swByName.SetValue("Library", PModuleDriverPath);
				System.Windows.MessageBox.Show(s + "Library = \"" + PModuleDriverPath + "\" created.");
			}
			swByName.Close();

			// Turns on the reboot prompt on the last page.
			m_AddedRegistryKeyOrRanDPInst = true;
		}

		/// <summary>
		/// Explains why IsValidHexString rejected s, testing in order: a lowercase 0x prefix, at
		/// least one digit, at most four digits, then each character. For example, "0x12345" gets
		/// the 1-4 digits message and "0x1G" reports G at position 3. Only the first problem found
		/// is shown.
		/// </summary>
		private void ShowHexStringProblemToUser(string parameter, string s)
		{
			if (s.IndexOf("0x") != 0)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Parameter:{0} must begin with 0x, cannot be {1}", parameter, s));
				Repaint();
			}
			else if (s.Length < 3)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Parameter:{0} must contain at least 1 hex digit, cannot be {1}", parameter, s));
				Repaint();
			}
			else if (s.Length > 6)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Parameter:{0} must contain 1-4 hex digits, cannot be {1}", parameter, s));
				Repaint();
			}
			else  // all hex digits are not valid
			{
				for (int i = 2; i < s.Length; i++)
				{
					char c = s[i];
					if (  (c >= '0' && c <= '9') ||
						  (c >= 'a' && c <= 'f') ||
						  (c >= 'A' && c <= 'F'))
						continue;
					System.Windows.Forms.MessageBox.Show(string.Format("Parameter:{0} value:{1} has invalid hex character:{2:c} in position {3:d}", parameter, s, c, i));
					Repaint();
					return;
				}
			}
		}

		/// <summary>
		/// Accepts 0x or 0X followed by one to four hex digits in either case. For example,
		/// "0xabcd" passes, while "ABCD" and "0x12345" fail. A failure shows the detailed reason
		/// before returning false.
		/// </summary>
		bool IsValidHexString(string parameter, string s)
		{
			Regex hexRegex = new Regex(@"^0X[A-F0-9]{1,4}$");
			if (hexRegex.IsMatch(s.ToUpper()) == false)
			{
				ShowHexStringProblemToUser(parameter, s);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Validates one module or function section of an imported INI and, when updateState is
		/// true, copies its IDs into the wizard fields. ModelCode (hex) and ManufCode are required.
		/// Type must be empty, Device or InternalBridge. The subsystem codes must appear together.
		/// VISARegistration is allowed only for Device, and DeviceList only for InternalBridge. An
		/// empty result from ReadValue is treated as a missing key.
		/// </summary>
		bool ValidateFunctionList(PC.Core.INIParse parse, string section, bool updateState)
		{
			string Vendor;
			string ModelCode;
			string Type;
			string VISARegistration;
			string SubsystemModelCode;
			string SubsystemManufCode;

			bool UsesDmaSection = true;

			// we need to grab ModelCode and ManufCode and bail if we can't find it.
			ModelCode = parse.ReadValue(section, "ModelCode");
			if (ModelCode == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("can not find ModelCode under [Module]");
				Repaint();
				return false;
			}
			if (IsValidHexString("ModelCode", ModelCode) == false)
			{
				System.Windows.Forms.MessageBox.Show(String.Format("ModelCode:{0} is not a valid hex #",ModelCode));
				Repaint();
				return false;
			}
			if (updateState)
			{
				// The device ID is stored without its 0x, which IsValidHexString has just
				// required.
				mtbDeviceID.Text = ModelCode.Substring(2);
			}

			Vendor = parse.ReadValue(section, "ManufCode");
			if (Vendor == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("can not find ManufCode under [Module]");
				Repaint();
				return false;
			}
			if (updateState)
			{
				// ManufCode is not hex-checked. Only everything through its first X is stripped.
				mtbVendorID.Text = StripLeadingHexFormat(Vendor);
			}

			// decode Type:  if not found or empty, it is a Device
			Type = parse.ReadValue(section, "Type");
			if (Type == string.Empty || Type == "Device")
			{
				UsesDmaSection = true;
			}
			else if (Type == "InternalBridge")
			{
				UsesDmaSection = false;
			}
			else // unknown Type, error out
			{
				System.Windows.Forms.MessageBox.Show(String.Format("unknown Type:{0}",Type));
				Repaint();
				return false;
			}

			SubsystemModelCode = parse.ReadValue(section, "SubsystemModelCode");
			if (SubsystemModelCode != string.Empty)
			{
				if (IsValidHexString("SubsystemModelCode", SubsystemModelCode) == false)
				{
					System.Windows.Forms.MessageBox.Show(String.Format("SubsystemModelCode:{0} is not a valid hex #", SubsystemModelCode));
					Repaint();
					return false;
				}
				// With updateState true, subsystem fields are filled before the pairing checks
				// below. btnBrowseExistingIni_Click runs a validation-only pass first so an
				// invalid file changes no fields.
				if (updateState)
				{
					cbUseSubsystemInfo.IsChecked = true;
					mtbSubsystemID.Text = SubsystemModelCode.Substring(2);
				}
			}
			SubsystemManufCode = parse.ReadValue(section, "SubsystemManufCode");
			if (SubsystemManufCode != string.Empty)
			{
				if (IsValidHexString("SubsystemManufCode", SubsystemManufCode) == false)
				{
					System.Windows.Forms.MessageBox.Show(String.Format("SubsystemManufCode:{0} is not a valid hex #", SubsystemManufCode));
					Repaint();
					return false;
				}
				if (updateState)
				{
					cbUseSubsystemInfo.IsChecked = true;
					mtbSubVendorID.Text = SubsystemManufCode.Substring(2);
					cbUseSubsystemInfo.IsChecked = true;
				}
			}
			if (SubsystemModelCode != string.Empty && SubsystemManufCode == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("SubsystemModelCode exists but SubsystemManufCode does not.");
				Repaint();
				return false;
			}
			if (SubsystemModelCode == string.Empty && SubsystemManufCode != string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("SubsystemManufCode exists but SubsystemModelCode does not.");
				Repaint();
				return false;
			}

			VISARegistration = parse.ReadValue(section, "VISARegistration");
			if (VISARegistration != string.Empty && !UsesDmaSection)
			{
				System.Windows.Forms.MessageBox.Show("VISARegistration exists but Type is not Device.");
				Repaint();
				return false;
			}

			string deviceList = parse.ReadValue(section, "DeviceList");
			if (deviceList != string.Empty && Type != "InternalBridge")
			{
				System.Windows.Forms.MessageBox.Show("DeviceList exists but Type is not InternalBridge.");
				Repaint();
				return false;
			}

			return true;
		}


		// This calls INIParse to to the INI file parsing (INIParse.cs), then
		// does Keysight specific stuff (validation, indentification of specific tags, etc)
		bool ValidateIniFile(string filename, bool updateState)
		{
			// The module name must be present and usable as a file name, since it becomes the
			// model name and so the output file-name prefix. ModuleVendor is required. A
			// FunctionList entry moves the rest of the checks to the Function0 section. The parser
			// is disposed on every return path.
			PC.Core.INIParse parse = new PC.Core.INIParse(filename);
			string ModuleName;
			string ModuleVendor;
			string FunctionList;
			string VISARegistration;

			// We need to grab ModuleVendor, ModuleName, and FunctionList, and bail if we can't find it.
			ModuleName = parse.ReadValue("Module", "ModuleName");
			if (ModuleName == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("can not find ModuleName in Module descriptor");
				Repaint();
				parse.Dispose();
				return false;
			}

			string moduleName = ModuleName.Trim();
			char[] invalidChars = Path.GetInvalidFileNameChars();
			for (int i = 0; i < invalidChars.Length; i++)
			{
				if (moduleName.Contains(invalidChars[i]))
				{
					System.Windows.Forms.MessageBox.Show(string.Format("ModuleName \"{0}\" has illegal character: {1}", moduleName, invalidChars[i]));
					Repaint();
					parse.Dispose();
					return false;
				}
			}
			if (updateState)
			{
				mtbDeviceModelName.Text = ModuleName.Trim();
			}

			ModuleVendor = parse.ReadValue("Module", "ModuleVendor");
			if (ModuleVendor == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("can not find ModuleVendor in Module descriptor");
				Repaint();
				parse.Dispose();
				return false;
			}
			if (updateState)
			{
				mtbVendorName.Text = ModuleVendor.Trim();
			}

			string section;
			FunctionList = parse.ReadValue("Module", "FunctionList");
			// Without FunctionList, the [Module] section holds the IDs. A single function uses
			// [Function0], and a comma-separated list is refused.
			if (FunctionList == string.Empty)
			{
				section = "Module";
			}
			else
			{
				// a multi-module INI file, we will use "Function0" section
				if (FunctionList.IndexOf(',') > 0)
				{
					System.Windows.MessageBox.Show("Cannot import multi-function .INI files yet");
					parse.Dispose();
					return false;
				}
				section = "Function0";
			}
			// Validate Section Fields
			if  (false == ValidateFunctionList(parse, section, updateState) )
			{
				parse.Dispose();
				return false;
			}

			// Grab VISARegistration - this is the "friendly name"
			VISARegistration = parse.ReadValue(section, "VISARegistration");
			// VISARegistration names the section that holds the interrupt sequences. Empty, None
			// and Simple mean there are none to import.
			if (VISARegistration != string.Empty  &&
				VISARegistration != "None"        &&
                VISARegistration != "Simple"       )
			{
				String NumDetectSequencesStr = parse.ReadValue(VISARegistration, "NumDetectSequences");
				if (NumDetectSequencesStr != string.Empty)
				{
					System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
					string sLine;
					string[] parsedLine;
					string steps;
					int nNumDetectSequences;
					// NumDetectSequences must parse as an integer. Zero or a negative value
					// imports nothing, and quiesce and disarm are skipped too, since they are read
					// only inside the positive-count block.
					if (!int.TryParse(NumDetectSequencesStr, out nNumDetectSequences))
					{
						System.Windows.Forms.MessageBox.Show(String.Format("NumDetectSequences:{0} is not a valid number", NumDetectSequencesStr));
						Repaint();
						parse.Dispose();
						return false;
					}
					if (nNumDetectSequences > 0)
					{
						// check for CFG
						for (int i = 0; i < nNumDetectSequences; i++)
						{
							// Each InterruptDetect<i> up to the count must exist. Any step text
							// containing CFG after its first character rejects the whole import.
							steps = parse.ReadValue(VISARegistration, String.Format("InterruptDetect{0:D}", i));
							if (steps == string.Empty)
							{
								System.Windows.Forms.MessageBox.Show(String.Format("can not find InterruptDetect{0:D}", i));
								Repaint();
								parse.Dispose();
								return false;
							}
							if (steps.ToUpper().IndexOf("CFG") > 0)
							{
								System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
								Repaint();
								parse.Dispose();
								return false;
							}
							arrayList.Add(steps);
						}

						// Validate step format
						for (int i = 0; i < nNumDetectSequences; i++)
						{
							// Every step of every sequence is parsed once, purely to validate,
							// before anything is changed. A bad step therefore leaves the current
							// sequences untouched.
							steps = (string)arrayList[i];
							parsedLine = steps.Split(';');
							for (int j = 0; j < parsedLine.Length; j++)
							{
								if (parsedLine[j] != String.Empty)
								{
									parsedLine[j] = parsedLine[j].Trim();
									SequenceStep newStep = new SequenceStep();
									if (StringToStep(parsedLine[j], newStep, false) == false)
									{
										parse.Dispose();
										return false;
									}
								}
							}
						}

						// we don't want to use this flag unless sequences are valid in their format
						if (updateState)
						{
							cbNonDmaInterrupts.IsChecked = true;
						}


						// Create Steps for this sequence
						if (updateState)
						{
							// The existing sequences are replaced by freshly parsed ones, and
							// sequence 0 becomes the one shown on the detect page.
							m_interruptDetectSequences.Clear();
							for (int i = 0; i < nNumDetectSequences; i++)
							{
								Steps newSteps = new Steps();
								steps = (string)arrayList[i];
								parsedLine = steps.Split(';');
								for (int j = 0; j < parsedLine.Length; j++)
								{
									if (parsedLine[j] != String.Empty)
									{
										parsedLine[j] = parsedLine[j].Trim();
										SequenceStep newStep = new SequenceStep();
										if (StringToStep(parsedLine[j], newStep, false) == false)
										{
											parse.Dispose();
											return false;
										}
										newSteps.ArrayList.Add(newStep);
									}
								}
								m_interruptDetectSequences.Add(newSteps);
								if (i == 0)
								{
									m_interruptDetectSteps = newSteps;
								}
							}
						}

						// InterruptQuiesce is optional. When present it follows the same CFG
						// check, validate pass and build pass as the detect sequences, and then
						// replaces m_interruptRemoveSteps.
						steps = parse.ReadValue(VISARegistration, "InterruptQuiesce");
						if (steps.Length > 0)
						{
							if (steps.ToUpper().IndexOf("CFG") > 0)
							{
								System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
								Repaint();
								parse.Dispose();
								return false;
							}
						}
						if (steps != String.Empty)
						{
							sLine = steps;
							parsedLine = sLine.Split(';');
							for (int i = 0; i < parsedLine.Length; i++)
							{
								if (parsedLine[i] != String.Empty)
								{
									parsedLine[i] = parsedLine[i].Trim();
									SequenceStep newStep = new SequenceStep();
									if (StringToStep(parsedLine[i], newStep, false) == false)
									{
										parse.Dispose();
										return false;
									}
								}
							}

						}
						if (updateState && steps != String.Empty)
						{
							Steps newSteps = new Steps();
							sLine = steps;
							parsedLine = steps.Split(';');
							for (int i = 0; i < parsedLine.Length; i++)
							{
								if (parsedLine[i] != String.Empty)
								{
									parsedLine[i] = parsedLine[i].Trim();
									SequenceStep newStep = new SequenceStep();
									if (StringToStep(parsedLine[i], newStep, false) == false)
									{
										parse.Dispose();
										return false;
									}
									newSteps.ArrayList.Add(newStep);
								}
							}
							m_interruptRemoveSteps = newSteps;
						}

						// EmergencyDisarm is optional and handled like InterruptQuiesce, replacing
						// m_interruptFailSafeSteps.
						steps = parse.ReadValue(VISARegistration, "EmergencyDisarm");
						if (steps.Length > 0)
						{
							if (steps.ToUpper().IndexOf("CFG") > 0)
							{
								System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
								Repaint();
								parse.Dispose();
								return false;
							}
						}
						if (steps != String.Empty)
						{
							sLine = steps;
							parsedLine = steps.Split(';');
							for (int i = 0; i < parsedLine.Length; i++)
							{
								if (parsedLine[i] != String.Empty)
								{
									parsedLine[i] = parsedLine[i].Trim();
									SequenceStep newStep = new SequenceStep();
									if (StringToStep(parsedLine[i], newStep, false) == false)
									{
										parse.Dispose();
										return false;
									}
								}
							}

						}
						if (updateState && steps != String.Empty)
						{
							Steps newSteps = new Steps();
							sLine = steps;
							parsedLine = steps.Split(';');
							for (int i = 0; i < parsedLine.Length; i++)
							{
								if (parsedLine[i] != String.Empty)
								{
									parsedLine[i] = parsedLine[i].Trim();
									SequenceStep newStep = new SequenceStep();
									if (StringToStep(parsedLine[i], newStep, false) == false)
									{
										parse.Dispose();
										return false;
									}
									newSteps.ArrayList.Add(newStep);
								}
							}
							m_interruptFailSafeSteps = newSteps;
						}
					}
				}
			}

			// Check for PXIeRead Geographic Address
			for (int i = 0; i < importedINIFile.Length; i++)
			{
				// Every line that starts with "[" and contains "]" names a section, for example
				// "[Function0]" gives Function0, and each one is queried for PXIeSlotDetect. The
				// first section with a value is parsed with geographic-address rules and ends the
				// scan. With updateState false it is only validated. This relies on
				// importedINIFile already holding the file's lines.
				string s = importedINIFile[i];
				if (s.IndexOf('[') == 0 && s.IndexOf(']') > 0)
				{
					string section01 = s.Substring(1, s.IndexOf(']') - 1);

					// PXIeRead Geographic Address
					string pXIeSlotDetect = parse.ReadValue(section01, "PXIeSlotDetect");

					if (pXIeSlotDetect.Length > 0 && pXIeSlotDetect.ToUpper().IndexOf("CFG") > 0)
					{
						System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
						Repaint();
						parse.Dispose();
						return false;
					}
					if (pXIeSlotDetect != string.Empty)
					{
						Steps newSteps = new Steps();

						string[] parsedLine = pXIeSlotDetect.Split(';');
						for (int j = 0; j < parsedLine.Length; j++)
						{
							if (parsedLine[j] != String.Empty)
							{
								parsedLine[j] = parsedLine[j].Trim();
								SequenceStep newStep = new SequenceStep();
								if (StringToStep(parsedLine[j], newStep, true) == false)
								{
									parse.Dispose();
									return false;
								}
								newSteps.ArrayList.Add(newStep);
							}
						}

						if (updateState == false)
							break;

						cbDevHasGeoAddrLines.IsChecked = true;
						m_readGeographicAddressSteps = newSteps;
						break;
					}
				}
			}

			parse.Dispose();
			return true;
		}

		private void Repaint()
		{
			// This makes sure the System.Window is visible on the
			// desktop above other apps, in this case, the IO Libs Browser
			// causes the dialog Page_ProblemWithSettings to appear in the
			// background     (codeproject: How to use Forms system in WPF)
			Visibility = Visibility.Collapsed;
			Visibility = Visibility.Visible;
		}

		private void btnBrowseExistingIni_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			// The dialog starts in the 32-bit Program Files folder when it exists.
			// RestoreDirectory keeps the dialog from changing the process's current directory,
			// which the relative prerequisite file names depend on.
			if (Directory.Exists(@"C:\Program Files (x86)"))
			{
				dlg.InitialDirectory = @"C:\Program Files (x86)";
			}
			else
			{
				dlg.InitialDirectory = @"C:\Program Files\";
			}
			dlg.Filter = @"ini files (*.ini)|*.ini";
			dlg.RestoreDirectory = true;
			dlg.ShowDialog();
			string filename = dlg.FileName;

			// A cancelled dialog leaves FileName empty, so nothing is imported.
			if (filename == string.Empty)
				return;
			if (File.Exists(filename) == false)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("File {0} does not exist", filename));
				Repaint();
				return;
			}
			// The raw lines must be loaded before validation, because ValidateIniFile scans them
			// for section headers.
			importedINIFile = File.ReadAllLines(filename);
			// The first pass only validates, so a bad file leaves the wizard's fields and
			// sequences unchanged. The second pass repeats the same checks while copying the
			// values in.
			if (ValidateIniFile(filename, false) == false)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("File {0} is invalid",filename));
				Repaint();
				return;
			}
			ValidateIniFile(filename, true);
		}

		private void lbxInterruptStatusBar_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{

		}

		private void cbxDmaInterruptStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{

		}

		// for Keysight users only
		private void cbIsKeysight_Checked(object sender, RoutedEventArgs e)
		{
			// Branches on m_IsForKeysightUsers rather than on the checkbox's own state. When the
			// flag is false, this restores the editable placeholder vendor ID and name.
			if (m_IsForKeysightUsers == true)
			{
					mtbVendorID.Text = m_KeysightVendorID;
					mtbVendorID.IsEnabled = false;
					mtbVendorName.Text = m_KeysightVendorName;
					mtbVendorName.IsEnabled = false;
			}
			else
			{
				mtbVendorID.Text = m_defaultVendorID;
				mtbVendorID.IsEnabled = true;
				mtbVendorName.Text = m_defaultVendorName;
				mtbVendorName.IsEnabled = true;
			}
		}

		/// <summary>
		/// True only for NT platform version 5.1. btnInstallKernelDriver_Click uses it to add /LM
		/// to the DPInst arguments.
		/// </summary>
		private bool IsWindowsXP()
		{
			OperatingSystem OS = Environment.OSVersion;
			if (OS.Platform == PlatformID.Win32NT && OS.Version.Major == 5 && OS.Version.Minor == 1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Set when DPInst is launched. Leaving the files-created page checks whether the process
		/// has exited and clears the flag once it has.
		/// </summary>
		bool m_DPInstStarted = false;
		/// <summary>
		/// Set by adding the registry value or launching DPInst. It makes the last page offer a
		/// reboot.
		/// </summary>
		bool m_AddedRegistryKeyOrRanDPInst = false;
		Process pDPInst;
		/// <summary>
		/// Looks for DPInst.exe under the IO libraries install folder, then in system32. It refuses
		/// to run for a 64-bit process on OS major version 6 or later. Otherwise it starts DPInst
		/// on the output directory, quoted so paths with spaces survive, without waiting for it to
		/// finish.
		/// </summary>
		private void btnInstallKernelDriver_Click(object sender, RoutedEventArgs e)
		{
			string dpinstExe = Connectivity.CommonOsAbstractions.IoRegistry.DorbelioInstallDir + @"pnp\agModInst\DPInst.exe";
			if (!File.Exists(dpinstExe))
			{
				dpinstExe = @"C:\Windows\system32\DPInst.exe";
				if (!File.Exists(dpinstExe))
				{
					System.Windows.Forms.MessageBox.Show("can not find DPInst.exe");
					Repaint();
					return;
				}
			}

			if ((System.Environment.OSVersion.Version.Major >= 6) && (IntPtr.Size == 8))
			{
				System.Windows.MessageBox.Show("Wizard can not install the driver. For this Operating System, you must have an Authenticode-signed package.");
				Repaint();
				return;
			}
			m_DPInstStarted = true;
			m_AddedRegistryKeyOrRanDPInst = true;

			string dpinstArgs = " /PATH \"" + tbDirName.Text + "\"";
			if (IsWindowsXP())
			{
				dpinstArgs += " /LM";
			}
			pDPInst = Process.Start(dpinstExe, dpinstArgs);
		}

		private void btnRebootNow_Click(object sender, RoutedEventArgs e)
		{
			Connectivity.CommonOsAbstractions.SystemRebooter.RebootNow();
		}

		/// <summary>
		/// The MSI choice is shown and enabled only when some interrupt kind is selected.
		/// CreateInfFile adds MSI keys only while this list is enabled, so hiding it also drops
		/// those keys.
		/// </summary>
		private void EnableSpecificationOfMSI()
		{
			if (cbNonDmaInterrupts.IsChecked == true || cbDmaInterrupts.IsChecked == true)
			{
				lblMsiInterrupt.Visibility = Visibility.Visible;
				rblMsiInterrupt.Visibility = Visibility.Visible;
				rblMsiInterrupt.IsEnabled = true;
			}
			else
			{
				lblMsiInterrupt.Visibility = Visibility.Collapsed;
				rblMsiInterrupt.Visibility = Visibility.Collapsed;
				rblMsiInterrupt.IsEnabled = false;
			}
		}

		private void cbNonDmaInterrupts_Checked(object sender, RoutedEventArgs e)
		{
			EnableSpecificationOfMSI();
		}

		private void cbDmaInterrupts_Checked(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// The four register-type checkboxes act as one radio group. Checking one clears the
		/// others. Unchecking the last one checks the combined type, so one type always stays
		/// selected. Setting the others false fires their handlers, which see this box checked and
		/// change nothing further.
		/// </summary>
		private void cbSeparateDmaInt_Checked(object sender, RoutedEventArgs e)
		{
			if (cbSeparateDmaInt.IsChecked == true)
			{
				cbCombinedDmaGpInt.IsChecked = false;
				cbMultipleMSI.IsChecked = false;
				cbXilinxInt.IsChecked = false;
			}
			else if (cbMultipleMSI.IsChecked == false && cbXilinxInt.IsChecked == false)
			{
				cbCombinedDmaGpInt.IsChecked = true;
			}
		}

		/// <summary>
		/// The null checks are needed because this handler can run during InitializeComponent,
		/// before the later checkboxes exist.
		/// </summary>
		private void cbCombinedDmaGpInt_Checked(object sender, RoutedEventArgs e)
		{
			if (cbCombinedDmaGpInt.IsChecked == true)
			{
				cbSeparateDmaInt.IsChecked = false;
				// page may not be initialized yet
				if (cbMultipleMSI != null)
				{
					cbMultipleMSI.IsChecked = false;
				}
				if (cbXilinxInt != null)
				{
					cbXilinxInt.IsChecked = false;
				}
			}
			else if (cbSeparateDmaInt.IsChecked == false &&
				     cbMultipleMSI.IsChecked == false &&
                     cbXilinxInt.IsChecked == false    )
			{
				cbCombinedDmaGpInt.IsChecked = true;
			}
		}

		/// <summary>
		/// Part of the same exclusive group. Unchecking multiple MSI with nothing else checked
		/// falls back to the combined type.
		/// </summary>
		private void cbMultipleMSI_Checked(object sender, RoutedEventArgs e)
		{
			if (cbMultipleMSI.IsChecked == true)
			{
				cbSeparateDmaInt.IsChecked = false;
				cbCombinedDmaGpInt.IsChecked = false;
				cbXilinxInt.IsChecked = false;
			}
			else if (cbSeparateDmaInt.IsChecked == false &&
				     cbXilinxInt.IsChecked == false    )
			{
				cbCombinedDmaGpInt.IsChecked = true;
			}
		}

		/// <summary>
		/// Same exclusive-group rule for cbXilinxInt. The XDMA checkbox handlers also set and clear
		/// this box.
		/// </summary>
		private void cbXilinxInt_Checked(object sender, RoutedEventArgs e)
		{
			if (cbXilinxInt.IsChecked == true)
			{
				cbSeparateDmaInt.IsChecked = false;
				cbCombinedDmaGpInt.IsChecked = false;
				cbMultipleMSI.IsChecked = false;
			}
			else if (cbSeparateDmaInt.IsChecked == false &&
				     cbMultipleMSI.IsChecked == false)
			{
				cbCombinedDmaGpInt.IsChecked = true;
			}
		}

		private void cbNonDmaIntUsesKeysightRegisters_Checked(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// The selected indexes are used as channel counts, and their sum is capped at 8 by
		/// lowering the H2C count. For example, H2C 5 with C2H changed to 6 sets H2C to 2. That
		/// assignment fires cbxNumH2C_Changed, which finds the sum within the cap and rebuilds the
		/// per-channel page again.
		/// </summary>
		private void cbxNumC2H_Changed(object sender, SelectionChangedEventArgs e)
		{
			int c2h = cbxNumC2H.SelectedIndex;
			int h2c = cbxNumH2C.SelectedIndex;
			// (up to) eight sgdma interrupt lines
			if (h2c + c2h > 8)
			{
				h2c = 8 - c2h;
				if (h2c < 0)
					h2c = 0;
			}
			cbxNumH2C.SelectedIndex = h2c;
			m_DmaConfiguration.DepopulatePerChannelDmaPage();
			m_DmaConfiguration.PopulatePerChannelDmaPage();
		}

		// xilinx has 8 sgdma interrupt numbers
		private void cbxNumH2C_Changed(object sender, SelectionChangedEventArgs e)
		{
			// Mirror of the C2H handler: the C2H count is lowered so that H2C + C2H stays at most
			// 8.
			int c2h = cbxNumC2H.SelectedIndex;
			int h2c = cbxNumH2C.SelectedIndex;
			if (h2c + c2h > 8)
			{
				c2h = 8 - h2c;
				if (c2h < 0)
					c2h = 0;
			}
			cbxNumC2H.SelectedIndex = c2h;
			m_DmaConfiguration.DepopulatePerChannelDmaPage();
			m_DmaConfiguration.PopulatePerChannelDmaPage();
		}

		/// <summary>
		/// Shows the DMA interrupt-status location group and retitles it to match the chosen
		/// register type, using the same headers as the register-type page. It also hides the two
		/// version checkboxes that cbUsesPLDA_Checked shows.
		/// </summary>
		private void cbUsesKeystone_Checked(object sender, RoutedEventArgs e)
		{
			gbxDmaIntStatLocation.Visibility = Visibility.Visible;
			if (cbMultipleMSI.IsChecked == true)
			{
				gbxDmaMultiMsiToggle.Visibility = Visibility.Visible;
			}

			if (cbCombinedDmaGpInt.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
			}
			if (cbSeparateDmaInt.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "DMA Interrupt Status Register location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "Interrupt Status Register location";
				}
			}
			if (cbMultipleMSI.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
			}

			cbUsesPLDAVer1.Visibility = Visibility.Collapsed;
			cbUsesPLDAVer2.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Same setup as cbUsesKeystone_Checked but shows the two version checkboxes. The null
		/// check covers the case where they do not exist yet during page load.
		/// </summary>
		private void cbUsesPLDA_Checked(object sender, RoutedEventArgs e)
		{
			gbxDmaIntStatLocation.Visibility = Visibility.Visible;
			if (cbMultipleMSI.IsChecked == true)
			{
				gbxDmaMultiMsiToggle.Visibility = Visibility.Visible;
			}

			if (cbCombinedDmaGpInt.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
			}
			if (cbSeparateDmaInt.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "DMA Interrupt Status Register location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "Interrupt Status Register location";
				}
			}
			if (cbMultipleMSI.IsChecked == true)
			{
				if (gbxDmaIntStatLocation != null)
				{
					// page may not be initialized yet
					gbxDmaIntStatLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
				if (gbxInterruptStatusLocation != null)
				{
					// page may not be initialized yet
					gbxInterruptStatusLocation.Header = "Multiple MSI Fall-Back DMA/General-Purpose Combined Interrupt-Status Register Location";
				}
			}

			// page may not be initialized yet
			if (cbUsesPLDAVer1 != null)
			{
				cbUsesPLDAVer1.Visibility = Visibility.Visible;
				cbUsesPLDAVer2.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// This DMA choice has no separate status-register location, channel-count or bus-width
		/// controls, so they are hidden. The interrupt type is forced to cbXilinxInt, whose handler
		/// then clears the other register types.
		/// </summary>
		private void cbUsesXDMA_Checked(object sender, RoutedEventArgs e)
		{
			gbxDmaIntStatLocation.Visibility = Visibility.Collapsed;
			gbxDmaMultiMsiToggle.Visibility = Visibility.Collapsed;
			cbUsesPLDAVer1.Visibility = Visibility.Collapsed;
			cbUsesPLDAVer2.Visibility = Visibility.Collapsed;
			if (cbXilinxInt.IsChecked != true)
			{
				System.Windows.Forms.MessageBox.Show("Forcing the interrupt register type to be Xilinx XDMA interrupts\nSee previous page: \"Specify Interrupt Register Type\".");
				cbXilinxInt.IsChecked = true;
			}
			lblNumberDmaChannels.Visibility = Visibility.Collapsed;
			cbxNumDmaChannels.Visibility = Visibility.Collapsed;
			lblDmaBusWidth.Visibility = Visibility.Collapsed;
			cbxDmaBusWidth.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Clearing cbXilinxInt makes its handler fall back to the combined register type unless
		/// another type is checked. The channel-count and bus-width controls come back.
		/// </summary>
		private void cbUsesXDMA_Unchecked(object sender, RoutedEventArgs e)
		{
			if (cbXilinxInt.IsChecked != false)
			{
				System.Windows.Forms.MessageBox.Show("You must specify a different interrupt register type.\nSee previous page: \"Specify Interrupt Register Type\".");
				cbXilinxInt.IsChecked = false;
			}
			lblNumberDmaChannels.Visibility = Visibility.Visible;
			cbxNumDmaChannels.Visibility = Visibility.Visible;
			lblDmaBusWidth.Visibility = Visibility.Visible;
			cbxDmaBusWidth.Visibility = Visibility.Visible;
		}

	} // class Window1
} //namespace
