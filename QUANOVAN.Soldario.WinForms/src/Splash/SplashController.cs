using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Drawing.Imaging;
using Timer = System.Windows.Forms.Timer;

namespace QUANOVAN.Soldario.WinForms.Splash
{
    /// <summary>
    /// Controls splash image display form.
    /// </summary>
    public class SplashController : IDisposable
    {
        #region Consts

        /// <summary>
        /// Represents timer interval in milliseconds.
        /// </summary>
        private const int TIMER_INTERVAL = 100;

        #endregion

        #region Singleton

        /// <summary>
        /// Shared instance used by the static Open/Close/IsSingletonExists helpers; a public
        /// constructor also allows independent controllers.
        /// </summary>
        private static SplashController msSingleton;
        /// <summary>
        /// Returns the existing singleton or null.
        /// </summary>
        public static SplashController Singleton
        {
            get { return SplashController.msSingleton; }
        }

        private static SplashImageService msSplashImageService;
        /// <summary>
        /// Opens a new singleton or returns existing one.
        /// </summary>
        /// <returns></returns>
        public static SplashController OpenSingleton(bool showForm)
        {
            if (SplashController.msSingleton == null)
            {
                if (SplashController.msSplashImageService == null)
                    SplashController.msSplashImageService = new SplashImageService();
                // Singleton controllers share one static image service, which they do not own and
                // never dispose, so it can be reused by the next singleton.
                SplashController.msSingleton = new SplashController(SplashController.msSplashImageService);
            }
            if (showForm)
                SplashController.msSingleton.ShowForm();
            return SplashController.msSingleton;
        }

        /// <summary>
        /// Closes a new singleton followed by the disposing.
        /// </summary>        
        /// <param name="activateForm">
        /// Form that will be activated after closing the given form.
        /// </param>
        public static void CloseSingleton(Form activateForm)
        {
            if (SplashController.msSingleton != null)
            {
                SplashController.msSingleton.CloseForm(activateForm);
                // CloseForm only starts the fade-out; Dispose then waits on the lock until the
                // splash thread's message loop has ended.
                SplashController.msSingleton.Dispose();
                SplashController.msSingleton = null;
            }
        }

        /// <summary>
        /// Determines if the singleton exists.
        /// </summary>
        /// <returns></returns>
        public static bool IsSingletonExists()
        {
            return (msSingleton != null);
        }

        #endregion

        #region Fields
        private readonly object _lockThis = new object();
        /// <summary>
        /// Represents the splash form.
        /// </summary>
        private Form _form;
        /// <summary>
        /// Represents separate thread for splash form.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Represente timer that controls image display. 
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Provides images for displaying.
        /// </summary>
        private SplashImageService _imageService;
        /// <summary>
        /// Determines if the controller handles own image service.
        /// </summary>
        private readonly bool _isSelfImageService;
        /// <summary>
        /// Represents current increment of opacity.
        /// </summary>
        private double _currOpacityIncrement;

        /// <summary>
        /// Determines if the class has been disposed.
        /// </summary>
        private bool _isDisposed;
        #endregion

        #region Properties

        private double _opacityIncrement = 0.1;
        /// <summary>
        /// Step by that opacity increases.
        /// </summary>
        public double OpacityIncrement
        {
            get { return _opacityIncrement; }
            set { _opacityIncrement = value; }
        }

        private double _opacityDecrement = 0.2;
        /// <summary>
        /// Step by that opacity decreases.
        /// </summary>
        public double OpacityDecrement
        {
            get { return _opacityDecrement; }
            set { _opacityDecrement = value; }
        }

        Point _center;
        /// <summary>
        /// Screen point on which the splash form is centered.
        /// </summary>
        public Point Center
        {
            get{
                return _center;
            }
            set
            {
                _center = value;
            }
        }

        #endregion

        #region Ctor

        /// <summary>
        /// A controller built this way owns its image service and disposes it in Dispose.
        /// </summary>
        public SplashController()
        {
            _imageService = new SplashImageService();
            _isSelfImageService = true;
        }

        internal SplashController(SplashImageService splashImageService)
        {
            _imageService = splashImageService;
            _isSelfImageService = false;
        }

        #endregion

        #region Implementation
        /// <summary>
        /// Shows a form.
        /// </summary>
        public void ShowForm()
        {
            if (_form == null)
            {
                // Restarts with a positive step, because the tick handler fades in while the step
                // is positive.
                _currOpacityIncrement = _opacityIncrement;
                //We have to do that to prevent blocking the UI of the client.
                _thread = new Thread(this.ThreadStartHandler);
                // A background thread does not keep the process alive if the splash is never
                // closed.
                _thread.IsBackground = true;
                // Windows Forms needs a single-threaded apartment to run a message loop.
                _thread.SetApartmentState(ApartmentState.STA);
                // The caller blocks, polling every TIMER_INTERVAL ms, until the form's handle
                // exists, so a CloseForm call after ShowForm finds the form.
                _thread.Start();
                //Waiting for form to load.
                while (_form == null || !_form.IsHandleCreated)
                    Thread.Sleep(TIMER_INTERVAL);
            }
        }

        /// <summary>
        /// Closes the current form.
        /// </summary>
        /// <param name="activateForm">
        /// Form that will be activated after closing the given form.
        /// </param>
        public void CloseForm(Form activateForm)
        {
            // A non-positive step means fade-out has already begun, so repeated closes or
            // double-clicks do nothing.
            if (_form != null && !_form.IsDisposed &&
                _currOpacityIncrement > 0d)
            {
                if (activateForm != null)
                {
                    MethodInvoker mi = delegate()
                    {
                        activateForm.Activate();
                    };
                    // activateForm may belong to the client's UI thread; Invoke runs the
                    // activation there and waits for it.
                    if (activateForm.InvokeRequired)
                        activateForm.Invoke(mi);
                    else
                        mi();
                }
                // A negative step switches the timer to fade-out: with the default 0.2, opacity
                // drops from 1.0 to 0 in five ticks, about half a second.
                _currOpacityIncrement = -_opacityDecrement;
            }
        }
        
        #region SplashForm
        
        void ThreadStartHandler()
        {
            // The lock is held for the whole life of the message loop, so Dispose cannot finish
            // while the form is shown.
            lock (_lockThis)
            {
                if (_isDisposed)
                    return;
                try
                {
                    CreateForm();

                    _timer = new Timer();
                    _timer.Interval = TIMER_INTERVAL;
                    _timer.Tick += new EventHandler(_timer_Tick);
                    _timer.Start();

                    // Runs the message loop on this thread until the form closes; the timer was
                    // created here, so its ticks arrive here too.
                    Application.Run(_form);
                }
                finally
                {
                    // Clearing _form lets a later ShowForm start a new thread and form.
                    _timer = null;
                    _thread = null;
                    _form = null;
                }
            }
        }

        void CreateForm()
        {
            _form = new Form();
            // Areas of the form's background colour become see-through, so non-rectangular images
            // show without a frame.
            _form.TransparencyKey = _form.BackColor;
            _form.FormBorderStyle = FormBorderStyle.None;
            _form.StartPosition = FormStartPosition.CenterScreen;
            // Starts invisible; the timer raises opacity step by step.
            _form.Opacity = 0d;
            _form.TopMost = true;
            _form.ShowInTaskbar = false;
            _form.ControlBox = false;

            // The form size is fixed to the first image; later images are drawn unscaled from the
            // top-left corner.
            _form.BackgroundImage = _imageService.GetNextImage();
            _form.BackgroundImageLayout = ImageLayout.None;
            Size size = _form.BackgroundImage.Size;
            _form.MaximumSize = size;
            _form.MinimumSize = size;

            _form.DoubleClick += new EventHandler(_form_DoubleClick);

            // An empty Center means the screen centre, so the point (0,0) itself cannot be
            // requested.
            if (!Center.IsEmpty)
            {
                // Example: centre (800,450) with a 400x300 image gives location (600,300).
                _form.Location = new Point(Center.X - size.Width / 2, Center.Y - size.Height / 2);
                // Without Manual, the CenterScreen setting would override Location.
                _form.StartPosition = FormStartPosition.Manual;
            }
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            // With the default 0.1 step the form is fully opaque after ten ticks, about one
            // second; images keep cycling every tick while shown.
            if (_currOpacityIncrement > 0d)
            {
                if (_form.Opacity < 1d)
                    _form.Opacity += _currOpacityIncrement;
                // After Dispose the image service is not queried, since an owned service may
                // already be disposed.
                if (!_isDisposed)
                {
                    _form.BackgroundImage = _imageService.GetNextImage();
                }
            }
            else
            {
                if (_form.Opacity > 0d)
                    _form.Opacity += _currOpacityIncrement;
                else
                {
                    _timer.Stop();
                    // Closing the form ends Application.Run and so the splash thread.
                    _form.Close();
                }
            }
        }

        void _form_DoubleClick(object sender, EventArgs e)
        {
            CloseForm(null);
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Blocks until the splash thread releases the lock, that is, until its form has closed.
        /// </summary>
        public void Dispose()
        {
            lock (_lockThis)
            {
                _isDisposed = true;
                if (_isSelfImageService)
                {
                    if (_imageService != null)
                    {
                        _imageService.Dispose();
                        _imageService = null;
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
