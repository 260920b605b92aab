/*
 * Keeps at most one live form in static fields and runs it on its own STA thread. Create stores
 * the form type, starts the thread, and polls every 10 ms until the thread has built the form,
 * given it ManagedProxy.app_ and published it. Later calls return that same form while it is not
 * disposed. Application.Run keeps the thread alive until the form closes.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Runtime.ExceptionServices;

namespace fox.api
{
    #region commen interface 

    public class FormulaForm : System.Windows.Forms.Form
    {
        public static FormulaForm Instance;
		public static System.Type FormType;
		public static object[] FormArgs;

		private System.ComponentModel.Container components = null;

        private Application _app;

        public FormulaForm()
        {
			// If InitializeComponent throws, the partly built form is disposed before the
			// exception leaves the constructor.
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

		public static FormulaForm Create( System.Type t )
		{
			// While a live form exists, the type argument is ignored; a disposed form is replaced
			// by a new one.
			if (Instance != null && !Instance.IsDisposed)
            {
                return Instance;
			}
			FormType = t;
            Instance = null;

            Thread thread = new Thread(new ThreadStart(FormThread));
            // WinForms forms need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (Instance == null)
            {
                // If FormType cannot be created, the thread ends with Instance still null, and
                // this loop keeps waiting.
                do
                {
                    Thread.Sleep(10);
                } while (Instance == null);
            }

            return Instance;
		}

        public static void FormThread()
        {
            // CreateInstance with no arguments needs a public parameterless constructor, and the
            // cast needs a type derived from FormulaForm.
            var form = (FormulaForm)FormType.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);
            form.SetApplication( ManagedProxy.app_ );
            // Assigned only once the form has its application, since Create returns it then.
            Instance = form;

            System.Windows.Forms.Application.Run(Instance);
        }

        public virtual void SetApplication( Application app )
		{
            _app = app;
        }

        public Application App
        {
            get { return _app; }
        }

		[HandleProcessCorruptedStateExceptionsAttribute]
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				// The finally runs base.Dispose even when disposing the components throws.
				try
				{
					if (components != null)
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
			components = new System.ComponentModel.Container();
			this.Size = new System.Drawing.Size( 300, 300 );
			this.Text = "FormulaForm";
			this.Padding = new System.Windows.Forms.Padding( 0 );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}
	}

    #endregion
}
