/*
 * Base class for script formulas; getTypeFromString wraps scripts outside function mode in a class
 * derived from it. It holds the native IFormula pointer, the Application and an info panel, each
 * set from outside through a virtual setter. BindInfoPanelManaged also points the panel back at
 * this formula, linking the two both ways.
 */
using System;

namespace fox.api
{
    public unsafe class Formula : IDisposable
    {
        IFormula* _IFormula;
        Application _app;
        InfoPanelControl _infoPanelControl;

		public Formula()
		{
            _IFormula = null;
		}

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void SetIFormula(int formulaPtr)
        {
            // The int is cast straight to a pointer, so the value passed must be a 32-bit address.
            _IFormula = (IFormula*)formulaPtr;
        }

        public Application App
        {
            get
            {
                return _app;
            }
        }

        public InfoPanelControl InfoPanel
        {
            get
            {
                return _infoPanelControl;
            }
        }

		public virtual void SetApplication( Application app )
		{
			_app = app;
        }

        public virtual void BindInfoPanelManaged( InfoPanelControl infoPanelCtrl )
        {
            _infoPanelControl = infoPanelCtrl;
            infoPanelCtrl.SetFormula(this);
        }
	}
}
