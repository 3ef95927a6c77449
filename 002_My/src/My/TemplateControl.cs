/*
 * Implements ITemplate over fixed control instances; InstantiateIn adds those same objects, in the
 * given order, to the container.
 */
using System;
using System.Web.UI;

namespace My
{
    public class TemplateControl : ITemplate
    {
        Control[] mControls;

        public TemplateControl(params Control[] controls)
        {
            mControls = controls;
        }

        public void InstantiateIn(Control container)
        {
            Array.ForEach(mControls, it => container.Controls.Add(it));
        }
    }
}
