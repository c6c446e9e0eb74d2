// Stand-in for the host's bridge adapters (MilleBridge.Adapter): PpipPrescrAdapter reads the PPIPs
// that the host's back end holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using Millennium.Millewin.Contract;

namespace MilleBridge.Adapter.Interface
{
    public interface IPpipPrescrAdapter<T>
    {
        List<T> GetPpip(string idPaziente, string idMedico, string codice, DateTime dataDa, DateTime dataA, string esecutore, string stato);
        List<T> GetPpipEseguiteDaMeSuPazientiDiAltri(string idMedico, DateTime dataDa, DateTime dataA);
    }
}

namespace MilleBridge.Adapter
{
    public class PpipPrescrAdapter : Interface.IPpipPrescrAdapter<PPIP>
    {
        private readonly BackEnd backEnd;

        public PpipPrescrAdapter(BackEnd backEnd)
        {
            this.backEnd = backEnd;
        }

        /// <summary>The PPIPs of the doctor's patients in the period; each filter given narrows them.</summary>
        public List<PPIP> GetPpip(string idPaziente, string idMedico, string codice, DateTime dataDa, DateTime dataA, string esecutore, string stato)
        {
            return backEnd.Ppips.Where(p =>
                (idPaziente == null || p.IdPaziente?.IdStr == idPaziente)
                && (idMedico == null || p.Medico == idMedico)
                && (codice == null || p.Codice == codice)
                && (esecutore == null || p.Esecutore == esecutore)
                && p.DataEffettuazione >= dataDa && p.DataEffettuazione <= dataA).ToList();
        }

        /// <summary>The PPIPs this doctor carried out on patients of other doctors.</summary>
        public List<PPIP> GetPpipEseguiteDaMeSuPazientiDiAltri(string idMedico, DateTime dataDa, DateTime dataA)
        {
            return backEnd.Ppips.Where(p => p.Esecutore == idMedico && p.Medico != idMedico
                && p.DataEffettuazione >= dataDa && p.DataEffettuazione <= dataA).ToList();
        }
    }
}
