using Ivi.Visa.ConflictManager;

namespace ConnectionExpert.Server.Components.VisaConflict
{
}
