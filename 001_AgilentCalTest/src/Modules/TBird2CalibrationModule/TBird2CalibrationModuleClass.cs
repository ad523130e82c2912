/*
 * Calibrates TBird2 by reusing the TBird calibration module, overriding only the operation group
 * label and the submodule service, which it builds lazily from the equipment service so that
 * submodule requests resolve through a TBird2-specific wrapper.
 */
namespace Agilent.CalTest.Modules.TBird2CalibrationModule
{
    #region Using Directives
    using System.Collections.Generic;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Common.Services;
    using System.Security;
   


    #endregion

    /// <summary>
    /// This implementation of ICalTestModule provides calibration capability for
    /// TBird2.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class TBird2CalibrationModuleClass : Agilent.CalTest.Modules.TBirdCalibrationModule.TBirdCalibrationModuleClass    
    {
        public TBird2CalibrationModuleClass()
        {
        }

        //
        // returns algorithms that can be applied
        protected override Dictionary<int, ModuleCommon.CalTestAlgorithmAttribute> GetAllPossibleAlgorithms()
        {
            // Exposes the same algorithm set as the base module.
            return base.GetAllPossibleAlgorithms();
        }

        public override string GetOperationGroupName(int operationID)
        {
            // Every operation ID gets the same group label; the argument is not consulted.
            return "TBird2 Alignments";
        }    


		private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;
		protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
		{
			get
			{
				// Built on first read and cached, so all later reads share one wrapper instance.
				if (mSubModuleService == null)
				{
					mSubModuleService = new Agilent.CalTest.Modules.TBird2CalibrationModule.WrapperServices.SubModuleService((Agilent.CalTest.ModuleCommon.IEquipmentService)(this.GetService(typeof(Agilent.CalTest.ModuleCommon.IEquipmentService))));
				}
				return mSubModuleService;
			}

		}


    }
}
