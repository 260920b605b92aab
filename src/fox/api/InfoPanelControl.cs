/*
 * Base user control for a formula's info panel. Subclasses override the empty security and period
 * hooks, reach the host through App, and reach the owning formula through Formula, which
 * Formula.BindInfoPanelManaged sets. As in FormulaForm, a control whose InitializeComponent throws
 * is disposed at once, and the component container is disposed before the base control.
 */
using System.Runtime.ExceptionServices;

namespace fox.api
{
    public class InfoPanelControl : System.Windows.Forms.UserControl
    {
		private System.ComponentModel.Container components = null;

        private Application _app;
        private Formula _formula;
        public InfoPanelControl()
        {
			bool bDestruct = true;
			try
			{
				InitializeComponent();
				bDestruct = false;
			}
			finally
			{
				if (bDestruct)
				{
					base.Dispose( true );
				}
			}
        }

        /// <summary>
        /// Empty by default, so a subclass that does not override it ignores the change.
        /// </summary>
        public virtual void OnSecurityChanged( string marketCode, string stkCode, string stkName )
        {
        }
        public virtual void OnPeriodChanged( int period  )
        {
        }
        public virtual void SetApplication( Application app )
        {
            _app = app;
        }

        public virtual void SetFormula(Formula formula)
        {
            _formula = formula;
        }

        public Application App
        {
            get
            {
                return _app;
            }
        }

        public Formula Formula
        {
            get
            {
                return _formula;
            }
        }

        [HandleProcessCorruptedStateExceptionsAttribute]
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                // The finally runs base.Dispose even when disposing the components throws.
                try
                {
                    if( components != null )
                    {
                        components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose( true );
                }
            }
            else
            {
                base.Dispose( false );
            }
        }

        private void InitializeComponent()
        {
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
}
