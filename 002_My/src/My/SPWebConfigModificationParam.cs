/*
 * Holds values for a web.config modification and copies all of them, nulls included, onto an
 * SPWebConfigModification with Fill. Owner is set by its readonly initializer, so every
 * modification filled from any instance gets that same owner.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;

namespace My
{
    public class SPWebConfigModificationParam
    {
        public readonly string Owner = "SHAREPOINT\\System";
        public string Name { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModification.SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }

        public void Fill(SPWebConfigModification spWebConfigModification)
        {
            spWebConfigModification.Name = Name;
            spWebConfigModification.Owner = Owner;
            spWebConfigModification.Path = Path;
            spWebConfigModification.Sequence = Sequence;
            spWebConfigModification.Type = Type;
            spWebConfigModification.Value = Value;
        }
    }
}
