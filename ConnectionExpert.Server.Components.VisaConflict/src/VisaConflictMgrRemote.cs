namespace ConnectionExpert.Server.Components.VisaConflict
{
}
