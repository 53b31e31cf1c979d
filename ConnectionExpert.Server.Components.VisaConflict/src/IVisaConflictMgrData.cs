using System.Collections.Generic;
using System.Text;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public interface IVisaConflictMgrData
    {
        // Calls ConflictManager's visa APIs to get installed Visa (in table) and preferred visa, builds a conflict table that contains the (conflicted) vsrcs(aldready in registry)
        void GetConflictMgrData(out List<ConflictResourceRecord> conflictTable, out Dictionary<string, bool> installedVisaList, out Dictionary<string, bool> installedVisaNETList, out StringBuilder preferredVisaC, out StringBuilder preferredVisaNet);
        // Save preferredvisaC, preferredvisaNet, record, installedvisalist, installedvisaNETList back
        void SaveConflictMgrData(IEnumerable<ConflictResourceRecord> updatedConflictTable, Dictionary<string, bool> updatedInstalledVisa, Dictionary<string, bool> updatedInstalledVisaNET, string preferredVisaC, string preferredVisaNet);
    }
}
