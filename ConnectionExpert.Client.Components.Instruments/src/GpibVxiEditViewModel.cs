/*
 * Edits the settings of a GPIB-VXI instrument. LoadContent runs the base load, then copies
 * AutoIdentify and VxiAutoIdEnable from the metadata model into bindable properties and picks a
 * header. SaveChanges runs the base save and writes only AutoIdentify back. Add mode is told apart
 * from edit mode by whether DeviceName still holds the constructor's default text.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
   public sealed class GpibVxiEditViewModel : InstrumentEditViewModel
   {
      /// <summary>
      /// Mirrors the model's AutoIdentify: LoadContent copies it in and SaveChanges copies it out.
      /// </summary>
      private bool mAutoIdentify;
      /// <summary>
      /// Filled from the model's VxiAutoIdEnable in LoadContent; SaveChanges does not write it
      /// back, so the model is its only source.
      /// </summary>
      private bool mEnableAutoIdentify;

      public GpibVxiEditViewModel(IServiceProvider serviceProvider)
         : base(serviceProvider)
      {
         // IsEditMode compares against this exact text, so changing it here needs the same change
         // there.
         DeviceName = "GPIB-VXI instrument";
         AgentName = "IoAgentGpibVxi";
      }

      public bool AutoIdentify
      {
         get
         {
            return mAutoIdentify;
         }
         
         set
         {
            if(mAutoIdentify != value)
            {
               mAutoIdentify = value;
               OnPropertyChanged("AutoIdentify");
            }
         }
      }

      public bool EnableAutoIdentify
      {
         get
         {
            return mEnableAutoIdentify;
         }
         
         set
         {
            if (mEnableAutoIdentify != value)
            {
               mEnableAutoIdentify = value;
               OnPropertyChanged("EnableAutoIdentify");
            }
         }
      }

      private GpibVxiInstrumentMetadata GpibModel
      {
         // The as cast yields null when Model is some other metadata type.
         get { return Model as GpibVxiInstrumentMetadata; }
      }
      public override string GetHelpTopic()
      {
         // Uses the base IsEdit flag rather than IsEditMode; in add mode no help topic is
         // returned.
         return IsEdit ? "VxiGpibInstr" : null;
      }

      protected override async Task SaveChanges()
      {
         await base.SaveChanges();

         GpibModel.AutoIdentify = AutoIdentify;
      }

      protected override async Task LoadContent()
      {
         // The base load has to finish before GpibModel is read.
         await base.LoadContent();
         AutoIdentify = GpibModel.AutoIdentify;
         EnableAutoIdentify = GpibModel.VxiAutoIdEnable;

         if (IsEditMode())
         {
            Header = ResourceProvider.GetString("HeaderVxiGpibAddEdit");
         }
         else
         {
            Header = ResourceProvider.GetString("HeaderVxiGpibAdd");
         }
      }

      protected override string GenerateVisaAddress()
      {
         // The VISA address is the model's DeviceIdentifier as is, with no formatting added.
         return Model.DeviceIdentifier;
      }

      protected override InstrumentMetadata LoadRawModel()
      {
         return GetModel<GpibVxiInstrumentMetadata>();
      }

      public override bool IsEditMode()
      {
         // True once DeviceName differs in any way from the constructor default.
         return DeviceName != "GPIB-VXI instrument" ? true : false;
      }
   }
}
