/*
 * Keeps the app's locally stored state in memory and writes every change back to the device. User
 * credentials go to SecureStorage. Service bus settings, recently viewed animals, the "my list"
 * animals, vet action history and the last insemination event go to JSON files in the cache
 * directory. Init must run first: it loads each value, clears selection flags on loaded animals,
 * and subscribes to AnimalPageOpened so every opened animal moves to the front of the recent list.
 * Each update method changes the in-memory field, then calls a Save method that writes through
 * AddOrUpdateValue or SecureStorage, and many failures are logged instead of thrown.
 */
using ZalveRia.Events;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using Evnotor.Mobile.CoreStandard.Models;
using Newtonsoft.Json;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace ZalveRia.Services
{
    public class LocalService
    {
        /// <summary>
        /// Upper bound on the recently viewed list; entries beyond 25 are dropped from the end,
        /// which holds the oldest ones.
        /// </summary>
        private const int MAX_COUNT = 25;
        /// <summary>
        /// Seven-day window used twice: UpdateVetEventHistory resets accumulated usage after it,
        /// and GetVetCommonUsedDiagnosis only ranks entries used within it.
        /// </summary>
        private const int PERIOD_THRESHOLD_IN_DAYS = 7;
        /// <summary>
        /// Number of frequency-ranked picks added after the most recent entry, so the
        /// common-diagnosis result holds at most four items.
        /// </summary>
        private const int MOST_USED_THRESHOLD = 3;

        private readonly LoggingService _loggingService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Stays null until a stored file is loaded or a first update arrives; index 0 is the most
        /// recently opened animal.
        /// </summary>
        private IList<Animal> _recentSearchedAnimals;
        /// <summary>
        /// Keyed by AnimalIdAsInt; null until loaded or until the first add creates it.
        /// </summary>
        private Dictionary<int, Animal> _myListAnimals;
        /// <summary>
        /// Keyed by diagnosis code; created empty here so lookups work even if Init never loads a
        /// file.
        /// </summary>
        private Dictionary<int, VetActionHistoryModel> _vetActionHistory = new Dictionary<int, VetActionHistoryModel>();
        /// <summary>
        /// One serializer instance shared by every file read and write in this class.
        /// </summary>
        private readonly JsonSerializer _serializer;
        public LocalService(LoggingService loggingService,
                            IEventAggregator eventAggregator)
        {
            _loggingService = loggingService;
            _eventAggregator = eventAggregator;
            _serializer = new JsonSerializer();
        }
        /// <summary>
        /// Loads everything inside a single try, so an exception partway leaves the later values
        /// unloaded and the AnimalPageOpened subscription unmade; the failure is only logged.
        /// </summary>
        public async Task Init()
        {
            try
            {
                _loggingService?.ReportDebug("Local Services", "Call to Initialize ApplicationSettingsLocalService");
                await InitUserCredentials();
                _loggingService?.ReportDebug("Local Services", "Loaded User Credentials for first time.");

                // Remains null when no settings file exists yet.
                ServicebusSettings = GetValueOrDefault<Servicebussettings>("ServicebusSettings");
                _loggingService?.ReportDebug("Local Services", $"Loaded Servicebus Settings for first time. bus string:{ServicebusSettings}");

                _recentSearchedAnimals = GetValueOrDefault<IList<Animal>>("RecentSearched");
                if (_recentSearchedAnimals != null)
                {
                    // Clears the stored selection flag, so recent animals always start unselected
                    // whatever their state was when saved.
                    foreach (var animal in _recentSearchedAnimals)
                        animal.IsSelected = false;

                    _loggingService?.ReportDebug("Local Services", $"Loaded Recent searched animals for first time. found :{_recentSearchedAnimals?.Count} animals. ({string.Join(",", _recentSearchedAnimals)})");
                }

                _myListAnimals = GetValueOrDefault<Dictionary<int, Animal>>("MyList");
                if (_myListAnimals != null)
                {
                    foreach (var animal in _myListAnimals)
                        animal.Value.IsSelected = false;

                    _loggingService?.ReportDebug("Local Services", $"Loaded my list animals for first time. found :{_myListAnimals?.Count} animals. ({string.Join("|", _myListAnimals)})");
                }

                // The empty-dictionary fallback keeps ContainsKey and TryGetValue calls elsewhere
                // from hitting null when no file exists or it holds JSON null.
                _vetActionHistory = GetValueOrDefault<Dictionary<int, VetActionHistoryModel>>("VetActionHistory") ?? new Dictionary<int, VetActionHistoryModel>();
                if (_vetActionHistory.Count > 0)
                    _loggingService?.ReportDebug("Local Services", $"Loaded my list Vet Action History for first time. found :{_vetActionHistory?.Count} events.");

                // A missing or unreadable file yields a fresh default object, so
                // UpdateInseminationEventHistory can set properties on it.
                LastInseminationEvent = GetValueOrDefault("InseminationActionHistory", new LastInseminationEvent());

                // Subscribed only after the recent list is loaded, so the first opened animal is
                // merged into the stored list instead of replacing it.
                _eventAggregator.GetEvent<AnimalPageOpened>().Subscribe(UpdateToRecentViewedAnimals);

            }
            catch (Exception e)
            {
                _loggingService?.ReportFatal("Local Services", $"Init failed! {e.Message}");
            }
        }

        public Servicebussettings ServicebusSettings { get; private set; }

        public LastInseminationEvent LastInseminationEvent { get; private set; }

        /// <summary>
        /// Static, so the credentials are shared by every instance of this service.
        /// </summary>
        public static UserCredentials UserCredentials { get; private set; }

        /// <summary>
        /// Works on a copy from GetRecentSearchedAnimals, then stores and saves it. Example: with
        /// [A, B, C], opening B gives [B, A, C], and opening a new D gives [D, B, A, C]; a 26th
        /// distinct animal pushes the last entry out.
        /// </summary>
        public void UpdateToRecentViewedAnimals(Animal selectedAnimal)
        {
            try
            {
                _loggingService?.ReportVerbose("View Models", $"Call to update to recent viewed animals with selected animal : {selectedAnimal}");

                if (selectedAnimal == null)
                    return;

                var recentlyLoadedAnimals = GetRecentSearchedAnimals();

                // A null list means nothing was ever stored, so a one-element list is created and
                // needs no trimming.
                if (recentlyLoadedAnimals == null)
                {
                    _loggingService?.ReportVerbose("View Models", $"Recently viewed list was empty. creating new with new animal");
                    recentlyLoadedAnimals = new List<Animal>
                    {
                        selectedAnimal
                    };
                }
                else
                {
                    // The stored instance, not selectedAnimal, is moved to the front, so the entry
                    // keeps the data it was saved with.
                    var found = recentlyLoadedAnimals.FirstOrDefault(animal => animal.AnimalIdAsInt == selectedAnimal.AnimalIdAsInt);
                    if (found != null)
                    {
                        _loggingService?.ReportVerbose("View Models", $"Recent viewed animals already contains {selectedAnimal}. Moving it up to top of the list");
                        // The predicate form of IndexOf comes from the Xamarin.Forms.Internals
                        // extensions and yields -1 when nothing matches, which the check below
                        // guards against.
                        var indexOfFound = recentlyLoadedAnimals.IndexOf(animal => animal.AnimalId == found.AnimalId);
                        if (indexOfFound >= 0)
                        {
                            recentlyLoadedAnimals.RemoveAt(indexOfFound);
                            recentlyLoadedAnimals.Insert(0, found);
                        }
                    }
                    else
                    {
                        _loggingService?.ReportVerbose("View Models", $"Recently viewed animals didn't contain {selectedAnimal}. adding it to the top of the list");
                        recentlyLoadedAnimals.Insert(0, selectedAnimal);
                    }

                    _loggingService?.ReportVerbose("View Models", $"Making sure the recently viewed list doesn't contain more than {MAX_COUNT}");
                    // Removes from the end until the count is at most MAX_COUNT, so the most
                    // recently opened entries survive.
                    while (recentlyLoadedAnimals.Count > MAX_COUNT)
                        recentlyLoadedAnimals.RemoveAt(recentlyLoadedAnimals.Count - 1);
                }

                UpdateRecentSearchedAnimals(recentlyLoadedAnimals);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", $"UpdateToRecentViewedAnimals Failed! {e.Message}");
            }

        }

        /// <summary>
        /// Reads a JSON string from SecureStorage and deserializes it. A missing key or a JSON null
        /// gives defaultVal, but any exception gives null regardless of defaultVal.
        /// </summary>
        private static async Task<T> GetSecureValueOrDefault<T>(string key, T defaultVal = null) where T : class
        {
            try
            {
                var entity = await SecureStorage.GetAsync(key);
                if (entity == null) return defaultVal;
                var returnVal = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(entity);
                if (returnVal != null) return returnVal;
                return defaultVal;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the path by appending fileName to the cache directory path. Returns defaultValue
        /// when the file is absent or reading fails; a file containing JSON null returns null.
        /// </summary>
        private T GetValueOrDefault<T>(string fileName, T defaultValue = null) where T : class
        {
            try
            {
                var filePath = FileSystem.CacheDirectory + fileName;
                _loggingService?.ReportVerbose("Local Services", $"GetValueOrDefault. File Path:{filePath}");

                if (!File.Exists(filePath))
                    return defaultValue;

                using (FileStream fileStream = File.OpenRead(filePath))
                using (StreamReader streamReader = new StreamReader(fileStream))
                using (JsonReader reader = new JsonTextReader(streamReader))
                {
                    return _serializer.Deserialize<T>(reader);
                }
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
                return defaultValue;
            }
        }

        /// <summary>
        /// When value is null, an existing file is deleted first and then recreated holding JSON
        /// null. Errors are logged, not rethrown, so callers cannot tell whether the write
        /// succeeded.
        /// </summary>
        private void AddOrUpdateValue<T>(string fileName, T value)
        {
            try
            {
                var filePath = FileSystem.CacheDirectory + fileName;
                _loggingService?.ReportVerbose("Local Services", $"AddOrUpdateValue. File Path:{filePath}, value:{value}");

                if (value == null && File.Exists(filePath))
                    File.Delete(filePath);

                using (FileStream fileStream = File.OpenWrite(filePath))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    _serializer.Serialize(jsonWriter, value);
                }

            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        /// <summary>
        /// Sets the static property, so every instance sees the new credentials before they are
        /// written to secure storage.
        /// </summary>
        public void UpdateUserCredentials(UserCredentials credentials)
        {
            _loggingService?.ReportVerbose("Local Services", "Update UserCredentials");
            UserCredentials = credentials;
            SaveUserCredentials();
        }

        /// <summary>
        /// Stores the caller's dictionary reference itself, so later changes the caller makes to it
        /// also change this service's list until the next save.
        /// </summary>
        public void UpdateMyListAnimals(Dictionary<int, Animal> myAnimals)
        {
            try
            {
                _myListAnimals = myAnimals;
                SaveMyListAnimals();
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", "UpdateMyListAnimals failed! " + e.Message);
            }
        }

        /// <summary>
        /// Absent animals are always added, whatever remove says. A present animal is removed only
        /// when remove is true; otherwise nothing changes and nothing is saved. Example: adding id
        /// 7 twice with remove false leaves one entry and writes once.
        /// </summary>
        public void UpdateMyListAnimals(Animal animal, bool remove)
        {
            try
            {
                if (_myListAnimals == null)
                    _myListAnimals = new Dictionary<int, Animal>();

                if (!_myListAnimals.ContainsKey(animal.AnimalIdAsInt))
                {
                    _myListAnimals.Add(animal.AnimalIdAsInt, animal);
                    SaveMyListAnimals();
                }
                else
                {
                    if (!remove)
                        return;

                    _myListAnimals.Remove(animal.AnimalIdAsInt);
                    SaveMyListAnimals();
                }
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", "UpdateMyListAnimals failed! " + e.Message);
            }
        }

        /// <summary>
        /// Returns false before any list has been loaded or created.
        /// </summary>
        public bool IsInMyList(int animalId)
        {
            return _myListAnimals != null && _myListAnimals.ContainsKey(animalId);
        }

        public void UpdateServicebusSettings(Servicebussettings settings)
        {
            ServicebusSettings = settings;
            SaveServicebusSettings();
        }

        /// <summary>
        /// Uses the same secure key that SaveUserCredentials writes to.
        /// </summary>
        private async Task InitUserCredentials()
        {
            UserCredentials = await GetSecureValueOrDefault<UserCredentials>("UsersCredentials");
        }

        public IList<Animal> GetRecentSearchedAnimals()
        {
            // Returns a new list, so callers can reorder it freely; the animal objects inside are
            // the stored ones. Null means no list was ever loaded or set.
            return _recentSearchedAnimals?.ToList();
        }

        public IList<Animal> GetMyListAnimals()
        {
            // Never returns null; an empty list stands for no stored animals.
            return _myListAnimals?.Values.ToList() ?? new List<Animal>();
        }

        private void SaveUserCredentials()
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", "Call to save user credentials.");
                var entity = Newtonsoft.Json.JsonConvert.SerializeObject(UserCredentials);
                SecureStorage.SetAsync("UsersCredentials", entity);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        private void SaveServicebusSettings()
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", $"Call to save service bus settings. bus settings:{ServicebusSettings}");

                AddOrUpdateValue("ServicebusSettings", ServicebusSettings);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        private void SaveRecentSearchedAnimals()
        {
            try
            {
                if (_recentSearchedAnimals != null)
                    _loggingService?.ReportVerbose("Local Services", $"Call to save recent searched animals:{_recentSearchedAnimals?.Count} animals - ({string.Join("|", _recentSearchedAnimals)})");
                AddOrUpdateValue("RecentSearched", _recentSearchedAnimals);
                // Published after AddOrUpdateValue returns, even if the write failed, since that
                // method swallows its own errors.
                _eventAggregator.GetEvent<RecentSearchedAnimalsChangedEvent>().Publish();
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        private void SaveMyListAnimals()
        {
            try
            {
                if (_myListAnimals != null)
                    _loggingService?.ReportVerbose("Local Services", $"Call to save my list animals:{_myListAnimals?.Count} animals - ({string.Join("|", _myListAnimals)})");
                AddOrUpdateValue("MyList", _myListAnimals);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        private void UpdateRecentSearchedAnimals(IList<Animal> searchedAnimals)
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", "Update RecentSearchedAnimals");
                _recentSearchedAnimals = searchedAnimals;
                SaveRecentSearchedAnimals();
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", "UpdateRecentSearchedAnimals failed! " + e.Message);
            }
        }

        public void UpdateRecentSearchedAnimal(Animal updatedAnimal)
        {
            // Expects the recent list to be loaded; there is no try here, so a null list throws to
            // the caller.
            var found = _recentSearchedAnimals.FirstOrDefault(x => x.AnimalIdAsInt == updatedAnimal.AnimalIdAsInt);
            if (found != null)
            {
                // Only status and group number are copied into the stored entry; other fields keep
                // their saved values.
                found.AnimalStatus = updatedAnimal.AnimalStatus;
                found.GroupNumber = updatedAnimal.GroupNumber;
            }
            // Saves and publishes the change event even when the animal was not in the list.
            SaveRecentSearchedAnimals();
        }

        public void UpdateMyList(Animal updatedAnimal)
        {
            // Like UpdateRecentSearchedAnimal, this needs the my-list dictionary to exist and lets
            // exceptions reach the caller.
            _myListAnimals.TryGetValue(updatedAnimal.AnimalIdAsInt, out var found);
            if (found != null)
            {
                found.AnimalStatus = updatedAnimal.AnimalStatus;
                found.GroupNumber = updatedAnimal.GroupNumber;
            }
            SaveMyListAnimals();
        }

        public void UpdateVetEventHistory(VetActionHistoryModel newHistoryModel)
        {
            try
            {
                // The diagnosis code is the history key, so one entry is kept per diagnosis.
                var vetActionDiagnosis = newHistoryModel.VetAction.Diagnosis;

                if(!_vetActionHistory.ContainsKey(vetActionDiagnosis))
                {
                    _vetActionHistory.Add(vetActionDiagnosis, newHistoryModel);
                    SaveVetEventHistory();
                }
                else
                {
                    var lastUseDate = _vetActionHistory[vetActionDiagnosis].LastUseDate.Date;
                    // Example: last use 3 days ago with counter 2 and a new model counting 1
                    // stores 3. Last use 10 days ago replaces the entry, leaving 1. Exactly 7 days
                    // ago is not older than the cutoff, so it still accumulates.
                    if (lastUseDate < DateTime.Now.Date.AddDays(-PERIOD_THRESHOLD_IN_DAYS))
                    {
                        _vetActionHistory[vetActionDiagnosis] = newHistoryModel;
                    }
                    else
                    {
                        newHistoryModel.PeriodUsageCounter += _vetActionHistory[vetActionDiagnosis].PeriodUsageCounter;
                        _vetActionHistory[vetActionDiagnosis] = newHistoryModel;
                    }
                    SaveVetEventHistory();
                }
            }
            catch (Exception e)
            {
                _loggingService.ReportError("Local Services", "UpdateVetEventHistory failed! " + e.Message);
            }
        }

        /// <summary>
        /// Null resets to a fresh default object. Otherwise only positive BullId and BreederId
        /// values overwrite the current ones; zero or negative values keep the previous ids. The
        /// non-null path needs LastInseminationEvent set by Init.
        /// </summary>
        public void UpdateInseminationEventHistory(LastInseminationEvent lastInseminationEvent)
        {
            try
            {
                _loggingService?.ReportVerbose("Local Services", "Update InseminationEvent History");
                if(lastInseminationEvent == null)
                    LastInseminationEvent = new LastInseminationEvent();
                else
                {
                    if(lastInseminationEvent.BullId > 0)
                        LastInseminationEvent.BullId = lastInseminationEvent.BullId;

                    if (lastInseminationEvent.BreederId > 0)
                        LastInseminationEvent.BreederId = lastInseminationEvent.BreederId;
                }
                SaveInseminationEventHistory();
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", "UpdateInseminationEventHistory failed! " + e.Message);
            }
        }

        private void SaveInseminationEventHistory()
        {
            try
            {
                _loggingService.ReportVerbose("Local Services", $"Call to save Insemination Event History: {LastInseminationEvent}");
                AddOrUpdateValue("InseminationActionHistory", LastInseminationEvent);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", "SaveInseminationEventHistory failed! " + e.Message);
            }
        }

        public void ResetVetEventHistory()
        {
            _loggingService?.ReportVerbose("Local Services", "Reset VetEvent History");
            // A new empty dictionary, not null, so later lookups and GetVetCommonUsedDiagnosis
            // keep working.
            _vetActionHistory = new Dictionary<int, VetActionHistoryModel>();
            SaveVetEventHistory();
        }

        private void SaveVetEventHistory()
        {
            try
            {
                if (_vetActionHistory != null)
                    _loggingService?.ReportVerbose("Local Services", $"Call to save Vet Event History:{_vetActionHistory?.Count} events - ({string.Join("|", _vetActionHistory)})");
                AddOrUpdateValue("VetActionHistory", _vetActionHistory);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError("Local Services", e);
            }
        }

        /// <summary>
        /// Returns false and a null result when the diagnosis code has never been recorded.
        /// </summary>
        public bool GetVetEventFromHistory(int diagnosisCode, out VetActionHistoryModel result)
        {
            return _vetActionHistory.TryGetValue(diagnosisCode, out result);
        }

        /// <summary>
        /// Ranks vet actions for quick selection. Rank 0 is the entry with the latest LastUseDate,
        /// however old it is. Up to three more follow by highest PeriodUsageCounter among entries
        /// used within the last seven days and not yet picked. An empty history returns an empty
        /// list.
        /// </summary>
        public List<MostUsedVetActionModel> GetVetCommonUsedDiagnosis()
        {
            var historyList = _vetActionHistory.Values.ToList();
            var ordered = new List<VetActionHistoryModel>();
            var result = new List<MostUsedVetActionModel>();
            var resultCounter = 0;

            // Get the most recent used
            var mostRecent = historyList.FirstOrDefault(v => v.LastUseDate.Equals(historyList.Max(i => i.LastUseDate)));
            if (mostRecent != null)
            {
                ordered.Add(mostRecent);
                result.Add(new MostUsedVetActionModel(mostRecent) { Rank = resultCounter });
                resultCounter++;
            }

            // Get the following three most frequent used within a week period (by LastUseDate).
            for (int i = 0; i < MOST_USED_THRESHOLD; i++)
            {
                var max = 0;
                VetActionHistoryModel maxUsed = null;

                foreach (var v in historyList)
                {
                    // Because the comparison is >= and max starts at 0, a zero counter still
                    // qualifies, and among equal counters the last one enumerated wins. Example: X
                    // used today with count 1, Y two days ago with count 5, Z ten days ago with
                    // count 9 give [X rank 0, Y rank 1]; Z is outside the window.
                    if (v.PeriodUsageCounter >= max &&
                        !ordered.Contains(v) &&
                        v.LastUseDate.Date >= DateTime.Now.Date.AddDays(-PERIOD_THRESHOLD_IN_DAYS))
                    {
                        max = v.PeriodUsageCounter;
                        maxUsed = v;
                    }
                }

                if (maxUsed != null)
                {
                    ordered.Add(maxUsed);
                    result.Add(new MostUsedVetActionModel(maxUsed) { Rank = resultCounter });
                    resultCounter++;
                }
            }
            return result;
        }
        /// <summary>
        /// Writes an empty list rather than deleting the file, and publishes the change event.
        /// </summary>
        public void ClearRecentSearchedAnimals()
        {
            UpdateRecentSearchedAnimals(new List<Animal>());
        }

        /// <summary>
        /// Clears credentials, service bus settings, recent animals, insemination history and vet
        /// history in that order; the my-list animals are left as they are. Credentials and
        /// settings are stored as JSON null, so they load as null next time.
        /// </summary>
        public void ResetLocalStorage()
        {
            UpdateUserCredentials(null);
            UpdateServicebusSettings(null);
            UpdateRecentSearchedAnimals(new List<Animal>());
            UpdateInseminationEventHistory(null);
            ResetVetEventHistory();
        }
    }
}
