/*
 * Holds settings for a SharePoint user custom action and copies them onto an SPUserCustomAction
 * with Fill. String properties left null keep the target's current value. RegistrationType, Rights
 * and Sequence are value types with no unset state, so they are always written. Because this is a
 * struct, assignments and arguments work on copies, so setting properties on a copy does not
 * change the original.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace My
{
    public struct SPUserCustomActionParam
    {
        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }

        public void Fill(SPUserCustomAction spUserCustomAction)
        {
            // Only null skips the assignment; an empty string is still written and replaces the
            // target's value.
            if (CommandUIExtension != null) spUserCustomAction.CommandUIExtension = CommandUIExtension;
            if (Description != null) spUserCustomAction.Description = Description;
            if (Group != null) spUserCustomAction.Group = Group;
            if (ImageUrl != null) spUserCustomAction.ImageUrl = ImageUrl;
            if (Location != null) spUserCustomAction.Location = Location;
            if (Name != null) spUserCustomAction.Name = Name;
            if (RegistrationId != null) spUserCustomAction.RegistrationId = RegistrationId;
            // Written even if never set, so a default struct overwrites the target with the zero
            // values of these enums and a Sequence of 0.
            spUserCustomAction.RegistrationType = RegistrationType;
            spUserCustomAction.Rights = Rights;
            if (ScriptBlock != null) spUserCustomAction.ScriptBlock = ScriptBlock;
            if (ScriptSrc != null) spUserCustomAction.ScriptSrc = ScriptSrc;
            spUserCustomAction.Sequence = Sequence;
            if (Title != null) spUserCustomAction.Title = Title;
            if (Url != null) spUserCustomAction.Url = Url;
        }
    }
}
