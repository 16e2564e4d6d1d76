// Stand-in for Xamarin.Forms.Platform.Android (FormsAppCompatActivity): the activity that hosts a Xamarin.Forms application — shows its pages, passes the lifecycle to it and the back key to its pages.
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private Application _application;
        private bool _startedOnce;

        protected void LoadApplication(Application application)
        {
            if (application == null)
            {
                throw new System.ArgumentNullException(nameof(application));
            }

            Application.SetCurrentApplication(application);
            _application = application;
            HeadlessPlatform.Attach(this, application);
        }

        /// <summary>
        /// Only calls the base, whereas Xamarin.Forms' version also builds the activity's layout
        /// and toolbar here.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_application == null)
            {
                return;
            }

            if (_startedOnce)
            {
                _application.SendResume();
            }
            else
            {
                _startedOnce = true;
                _application.SendStart();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            _application?.SendSleep();
        }

        protected override void OnDestroy()
        {
            HeadlessPlatform.Detach(this);
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (_application?.MainPage != null && _application.MainPage.SendBackButtonPressed())
            {
                return;
            }

            base.OnBackPressed();
        }
    }
}
