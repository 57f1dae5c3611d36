/*
 * Compound view that inflates a label, a required-star marker and an edit text into this
 * LinearLayout and offers small setters for them. The XML constructor also reads the required and
 * label attributes. The code-only constructor skips them, so the star stays as laid out.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class LabelAndPencilEdittext : LinearLayout
    {
        protected EditText inputET;
        protected TextView requiredStar;
        protected TextView label;

        public LabelAndPencilEdittext(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Init(context);
            SetValuesFromXml(attrs);
        }

        public LabelAndPencilEdittext(Context context) : base(context)
        {
            Init(context);
        }

        /// <summary>
        /// Virtual so that subclasses can inflate another layout. That layout must contain views
        /// with the same ids, because InitComponents finds them by id and casts them.
        /// </summary>
        protected virtual void Init(Context context)
        {
            Inflate(context, Resource.Layout.layout_edittext_with_label_pencil, this);
            InitComponents();
        }

        protected void InitComponents()
        {
            this.label = (TextView)FindViewById(Resource.Id.label);
            this.requiredStar = (TextView)FindViewById(Resource.Id.required_star);
            this.inputET = (EditText)FindViewById(Resource.Id.edittext);
        }

        private void SetValuesFromXml(IAttributeSet attrs)
        {
            // Defaults: required false hides the star, and a label id of -1 means the attribute is
            // absent, so the layout's own label text stays.
            TypedArray arr = Context.ObtainStyledAttributes(attrs, Resource.Styleable.LabelAndPencilEdittext);

            var isRequired = arr.GetBoolean(Resource.Styleable.LabelAndPencilEdittext_required, false);
            var labelResource = arr.GetResourceId(Resource.Styleable.LabelAndPencilEdittext_label, -1);

            this.SetRequired(isRequired);

            if (labelResource != -1)
            {
                SetLabelText(labelResource);
            }
        }

        public void SetLabelText(int value)
        {
            this.label.SetText(value);
        }

        public string GetInputText()
        {
            return this.inputET.Text;
        }

        public virtual void SetInputText(string value)
        {
            this.inputET.Text = value;
        }

        public void SetRequired(bool isRequired)
        {
            this.requiredStar.Visibility = isRequired ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}
