/*
 * Overrides both rendering and post-data loading of RadioButton, so that the name the browser
 * posts under and the value it sends match what LoadPostData checks.
 */
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WACustomControl
{
    /// <summary>
    /// A radio button named by its GroupName alone, without its naming container's prefix, so that
    /// the radios of different repeater items form one group.
    /// </summary>
    public class GroupRadioButton : RadioButton
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
            // All radios of a group post under one shared name. The value each one sends is its
            // own UniqueID, which LoadPostData compares against.
            writer.AddAttribute(HtmlTextWriterAttribute.Name, GroupName);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, UniqueID);
            if (Checked)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
            }
            if (!Enabled)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            // Extra attributes are written after the built-in ones, so in the tag they follow
            // checked and disabled.
            Attributes.AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.For, ClientID);
            writer.RenderBeginTag(HtmlTextWriterTag.Label);
            writer.WriteEncodedText(Text);
            writer.RenderEndTag();
        }

        protected override bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            bool isChecked = postCollection[GroupName] == UniqueID;
            // A change is reported only when the radio goes from unchecked to checked, so only the
            // newly chosen radio raises CheckedChanged.
            bool changed = isChecked && !Checked;
            Checked = isChecked;
            return changed;
        }
    }
}
