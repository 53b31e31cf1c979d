namespace Ivi.Visa { }
