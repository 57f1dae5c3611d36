/*
 * Variant that inflates the multiline layout in Init and turns every carriage return into a line
 * feed in SetInputText. For example, "a\r\nb" becomes "a\n\nb".
 */
using Android.Content;
using Android.Util;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class MultilineLabelAndPencilEditText : LabelAndPencilEdittext
    {
        public MultilineLabelAndPencilEditText(Context context, IAttributeSet attrs) : base(context, attrs)
        { }

        protected override void Init(Context context)
        {
            Inflate(context, Resource.Layout.layout_multiline_edittext_with_label_pencil, this);
            InitComponents();
        }

        public override void SetInputText(string value)
        {
            this.inputET.Text = value.Replace("\r", "\n");
        }
    }
}
