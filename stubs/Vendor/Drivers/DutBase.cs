// Stand-in for the vendor DUT-driver base (Agilent.Etms.DutDrivers.DutBase): identity from *IDN?
// ("maker,model,serial,fwrev") and options from *OPT? on top of InstrumentBase.
using System;
using System.Linq;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.DutDrivers
{
    public abstract class DutBase : InstrumentBase
    {
        protected DutBase(IDirectIO directIO) : base(directIO) { }

        string IdnField(int index) => QueryDevice("*IDN?").Split(',')[index].Trim();
        public string ModelNumber => IdnField(1);
        public string FWRev => IdnField(3);

        public string GetOptionString() => QueryDevice("*OPT?").Trim().Trim('"');
        public string Options => GetOptionString();
        public bool OptionPresent(string option) => GetOptionString().Split(',').Any(o => o.Trim() == option);
    }
}
