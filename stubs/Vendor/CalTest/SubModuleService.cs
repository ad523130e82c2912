// Stand-in for the vendor CalTest services' submodule service (Agilent.CalTest.Common.Services): it
// hands a measurement the driver ("submodule") it asks for by name, from the equipment service.
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Common.Services
{
    [DesignerCategory("Code")]
    public class SubModuleService : Component
    {
        protected IEquipmentService mEquipmentService;

        public SubModuleService(IEquipmentService equipmentService)
        {
            mEquipmentService = equipmentService;
        }

        /// <summary>The run's flags, when the owner gives them.</summary>
        public IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// The driver the equipment service holds under the name, if it holds one (a component);
        /// raw I/O devices are not drivers.
        /// </summary>
        public object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            object submodule = mEquipmentService == null ? null : mEquipmentService.GetDevice(moduleName, typeof(IComponent));
            if (!(submodule is IComponent))
                submodule = null;
            if (submodule == null && throwException)
                throw new Exception(string.Format("SubModuleService has no submodule {0}", moduleName));
            return submodule;
        }

        /// <summary>The submodule of the name that is a <paramref name="type"/>.</summary>
        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            object submodule = GetSubmodule(requestor, moduleName, false);
            if (submodule == null || !type.IsInstanceOfType(submodule))
                submodule = mEquipmentService == null ? null : mEquipmentService.GetDevice(moduleName, type);
            if (submodule != null && !type.IsInstanceOfType(submodule))
                submodule = null;
            if (submodule == null && throwException)
                throw new Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));
            return submodule;
        }
    }
}
