/*
 * Edits one tag: it shows the current tag, collects a new value with validation, and can mark the
 * current tag for removal. Only Active tags get the digit-count rule and the NFC provider. For
 * other types, the NFC scan command does nothing. Tags read over NFC fill the new value, unless
 * removal is selected.
 */
using System.Windows.Input;
using ZalveRia.Models.Actions;
using ZalveRia.Providers;
using ZalveRia.Validations;
using Prism;
using Prism.Ioc;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalveRia.ViewModels
{
    public class TagViewModel : ControlBaseViewModel
    {
        private readonly INfcProvider _nfcProvider;
        #region Fields
        private TagType _tagType;
        private ValidatableObject<string> _newTag;
        private string _currentTag;
        private bool _removeCurrentTag;
        private bool _nfcOnDemandSupported;

        #endregion

        #region Actions

        public ICommand ValidateCommand
        {
            // A new command is built on each read. It runs every rule on the new tag and stores
            // the result in IsValid.
            get { return new Command(() => { IsValid = _newTag.Validate(); }); }
        }

        public ICommand NfcOnDemandScanCommand { get; set; }

        #endregion

        #region Properties

        public TagType TagType
        {
            get { return _tagType; }
            set { SetProperty(ref _tagType, value); }
        }

        public ValidatableObject<string> NewTag
        {
            get { return _newTag; }
            set { SetProperty(ref _newTag, value); }
        }

        public string CurrentTag
        {
            get { return _currentTag; }
            set { SetProperty(ref _currentTag, value); }
        }

        /// <summary>
        /// The setter sets IsChanged on every assignment, even when the value does not change.
        /// Turning removal on also clears the new tag, so the two choices do not conflict.
        /// </summary>
        public bool RemoveCurrentTag
        {
            get { return _removeCurrentTag; }
            set
            {
                SetProperty(ref _removeCurrentTag, value);
                IsChanged = true;
                if (value)
                    NewTag.Value = string.Empty;
            }
        }

        public bool NfcOnDemandSupported
        {
            get { return _nfcOnDemandSupported; }
            set { SetProperty(ref _nfcOnDemandSupported, value); }
        }
        #endregion

        #region Ctor

        public TagViewModel(TagType tagType, string currentTag)
        {
            TagType = tagType;
            CurrentTag = currentTag;
            _newTag = new ValidatableObject<string>();
            // Only Active tags are checked against the digit rule and resolve the NFC provider
            // from the Prism container. For any other type, _nfcProvider stays null and
            // NfcOnDemandSupported stays false.
            if (tagType == TagType.Active)
            {
                _newTag.Validations.Add(new IsValidActiveTagRule<string>
                {
                    ValidationMessage = "Invalid number of digits"
                });
                _nfcProvider = PrismApplicationBase.Current.Container.Resolve<INfcProvider>();
                NfcOnDemandSupported = _nfcProvider.IsNfcOnDemandSupported();
            }

            NfcOnDemandScanCommand = new Command(NfcOnDemandScan);
        }
        #endregion

        private void NfcOnDemandScan()
        {
            // For non-Active tags the provider is null, and the call is skipped.
            _nfcProvider?.StartOnDemandScanning();

        }

        /// <summary>
        /// Handles a value from an NFC read. Empty values are ignored, and so are reads while
        /// removal is selected, so a scan cannot undo the cleared field. Otherwise the device
        /// vibrates and the tag is put into NewTag.
        /// </summary>
        public void OnNewTagFromNfc(string tag)
        {
            if(!string.IsNullOrEmpty(tag) && !RemoveCurrentTag)
            {
                Vibration.Vibrate();
                NewTag.Value = tag;
            }
        }
    }
}
