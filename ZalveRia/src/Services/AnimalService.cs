/*
 * Keeps an in-memory cache of the farm's active animals, settings, breeders and vets, and wraps
 * the other animal-list requests made through NetworkService. The constructor clears the cache and
 * subscribes to logout, reload and connectivity events, so the cache empties on logout, reloads on
 * request and is rebuilt when the connection returns with no animals cached. Init clears
 * everything, announces loading, runs the four loaders at the same time, then publishes completion
 * with whether any animals survived filtering. Cached animals are searched locally by tag or id
 * digits and patched in place by UpdateActiveAnimal. The Init loaders log and swallow their own
 * errors, and so does GetBulls; the per-screen fetches (animal info, insemination, sick, sorted,
 * vet visits) log and then rethrow.
 */
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalveRia.Events;
using Prism.Common;

namespace ZalveRia.Services
{
    public class AnimalService
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly NetworkService _networkService;
        private readonly LoggingService _loggingService;
        /// <summary>
        /// Category attached to every log entry this service writes, so its messages can be grouped
        /// together.
        /// </summary>
        private readonly string _logCategory = "Animal Service";
        /// <summary>
        /// Breeders, Settings and Vets are public fields that their loaders replace wholesale;
        /// Clear resets the lists to empty and Settings to null.
        /// </summary>
        public List<User> Breeders;
        public Models.Settings Settings;
        public List<User> Vets;

        /// <summary>
        /// Only animals whose status appears here are kept by UpdateActiveAnimals; every other
        /// status is dropped from ActiveAnimals.
        /// </summary>
        private static readonly IList<FenvelioAnimalStatus> AllowedStatuses = new List<FenvelioAnimalStatus>
        {
            FenvelioAnimalStatus.Dry,
            FenvelioAnimalStatus.Heifer,
            FenvelioAnimalStatus.Milk,
            FenvelioAnimalStatus.HeiferLessThan150Days,
            FenvelioAnimalStatus.HeiferNotInsemination
        };
        public AnimalService(NetworkService networkService, IEventAggregator eventAggregator, LoggingService loggingService)
        {
            _networkService = networkService;
            _eventAggregator = eventAggregator;
            _loggingService = loggingService;

            // Clear runs before any event can arrive, so the lists are non-null and HasAnimals is
            // false from construction.
            Clear();
            RegisterEvents();
        }

        /// <summary>
        /// Set true by any UpdateActiveAnimals call, even one given null, and reset only by Clear.
        /// </summary>
        public bool IsAnimalsLoaded { get; set; }

        public IList<Animal> ActiveAnimals { get; set; }

        /// <summary>
        /// False both for an empty list and for null, which ActiveAnimals becomes if
        /// UpdateActiveAnimals is passed null.
        /// </summary>
        public bool HasAnimals => ActiveAnimals != null && ActiveAnimals.Count > 0;

        private void RegisterEvents()
        {
            _eventAggregator.GetEvent<LogoutEvent>().Subscribe(OnLogout);
            _eventAggregator.GetEvent<AnimalsReLoadRequestEvent>().Subscribe(ReloadAnimals);
            _eventAggregator.GetEvent<ConnectivityChangedEvent>().Subscribe(OnConnectivityChanged);
        }

        /// <summary>
        /// Async void event handler: nothing awaits it, so failures must be caught here. It acts
        /// only when the connection comes back and the cache is empty, which avoids reloading data
        /// that is already present.
        /// </summary>
        private async void OnConnectivityChanged(bool isConnected)
        {
            if (!isConnected)
                return;

            try
            {
                if (!HasAnimals)
                {
                    await Init();
                }
            }
            catch (Exception e)
            {
                _loggingService.ReportError(_logCategory, $"OnConnectivityChanged init failed: {e}");
            }
        }

        private void OnLogout()
        {
            Clear();
        }

        /// <summary>
        /// Clearing first keeps results from an earlier load from mixing with the new one. Each
        /// loader catches its own exceptions, so WhenAll finishes even if one fails, and the
        /// completed event is still published; its flag is false when the animals failed to load or
        /// none passed the status filter.
        /// </summary>
        public async Task Init()
        {
            try
            {
                Clear();
                _eventAggregator.GetEvent<AnimalsLoadingStartedEvent>().Publish();
                // The four tasks run concurrently, and each one writes a different field.
                await Task.WhenAll(GetSettings(), LoadActiveAnimals(), GetBreeders(), GetVets());
                _eventAggregator.GetEvent<AnimalsLoadingCompletedEvent>().Publish(ActiveAnimals != null && ActiveAnimals.Count > 0);
            }
            catch (Exception e)
            {
                _loggingService.ReportError(_logCategory, $"Init error {e}");
            }
        }

        private void Clear()
        {
            IsAnimalsLoaded = false;
            Settings = null;
            ActiveAnimals = new List<Animal>();
            Breeders = new List<User>();
            Vets = new List<User>();
        }

        /// <summary>
        /// Replaces the whole cache with the allowed-status subset. Example: 10 animals of which 3
        /// have a status outside AllowedStatuses leaves 7 cached and logs "Filtered 3 animals out
        /// of 10". A null input sets ActiveAnimals to null.
        /// </summary>
        public void UpdateActiveAnimals(IList<Animal> animals)
        {
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Request to update active animals list. with {(animals != null ? $"Animals count = {animals?.Count}" : "Null")}");
                IsAnimalsLoaded = true;

                //filter out not allowed animals
                ActiveAnimals = animals?.Where(ani => AllowedStatuses.Contains(ani.AnimalStatus)).ToList();
                // The dropped animals are found as the input minus the kept list; the text is only
                // built for the verbose log.
                var statusFilteredString = $"Filtered {animals?.Count - ActiveAnimals?.Count} animals out of {animals?.Count} " +
                                           $"that are not of statuses:" +
                                           $"{string.Join("|", AllowedStatuses)}" +
                                           $"{Environment.NewLine}" +
                                           $"Filtered Animals:" +
                                           $"{(animals == null || ActiveAnimals == null ? "Null" : string.Join(" | ", animals?.Except(ActiveAnimals)))}";
                _loggingService?.ReportVerbose(_logCategory, statusFilteredString);
            }
            catch (Exception e)
            {
                _loggingService?.ReportError(_logCategory, e);
            }
        }

        /// <summary>
        /// Async void handler for the reload event; unlike Init it does not call Clear, so
        /// settings, breeders and vets stay as they are.
        /// </summary>
        private async void ReloadAnimals()
        {
            try
            {
                await LoadActiveAnimals();
            }
            catch (Exception e)
            {
                _loggingService.ReportError(_logCategory, $"ReloadAnimals failed: {e}");
            }
        }
        /// <summary>
        /// When the network returns null, the previous cache and IsAnimalsLoaded are left
        /// untouched; errors are logged and not rethrown.
        /// </summary>
        public async Task LoadActiveAnimals()
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to load active animals");

            try
            {
                var animals = await _networkService.GetActiveAnimals();
                _loggingService?.ReportVerbose(_logCategory, $"Request to load active animals was returned with {(animals != null ? $"{animals.Count} animals" : "Null")}");

                if (animals != null)
                {
                    UpdateActiveAnimals(animals);
                }
            }
            catch (Exception e)
            {
                _loggingService?.ReportError(_logCategory, e);
            }
        }

        /// <summary>
        /// Searches only the cached list. Take(25) runs before OrderBy, so it sorts the first 25
        /// matches in cache order, not the 25 lowest ids. It returns null when the cache is null or
        /// the search throws, for example on a null query in the default branch.
        /// </summary>
        public IList<Animal> GetAnimals(string query, TagType tagType = TagType.None)
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get active animals that starts with id: " + query);

            try
            {
                switch (tagType)
                {
                    case TagType.Passive:
                        // Suffix match on either passive tag; an empty query matches every animal
                        // that has a passive tag.
                        return ActiveAnimals?.Where(animal => (animal.PassiveTag1 != null && animal.PassiveTag1.EndsWith(query)) || 
                            (animal.PassiveTag2 != null && animal.PassiveTag2.EndsWith(query)))
                            .Take(25).OrderBy(animal => animal.AnimalId).ToList();
                    case TagType.Active:
                        // Exact match against the active tag's string form.
                        return ActiveAnimals?.Where(animal => animal.ActiveTag.ToString().Equals(query)).Take(25).OrderBy(animal => animal.AnimalId).ToList();
                    default:
                        // Non-digit characters are removed from AnimalId before the prefix test,
                        // so "A-1203" becomes "1203" and matches the query "12".
                        return ActiveAnimals?.Where(animal => new string(animal.AnimalId.ToCharArray().Where(char.IsDigit).ToArray()).StartsWith(query)).Take(25)
                            .OrderBy(animal => animal.AnimalId).ToList();
                }
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
            }

            return null;
        }
        /// <summary>
        /// Looks up a cached animal by its numeric id and returns null when none matches.
        /// </summary>
        public Animal GetActiveAnimal(int animalId)
        {
            _loggingService?.ReportVerbose(_logCategory, $"Update active animal properties  {animalId}");

            try
            {
                return ActiveAnimals?.FirstOrDefault(a => a.AnimalIdAsInt == animalId);
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
            }

            return null;
        }

        /// <summary>
        /// Unlike the cache lookups, this throws on a null animal and rethrows network errors after
        /// logging them, so callers must handle exceptions.
        /// </summary>
        public async Task<Models.Animal.AnimalInfo> GetAnimal(Animal animal)
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get  animal info for animal id:  " + animal?.AnimalId);

            try
            {
                if (animal == null)
                    throw new Exception("Animal cannot be null");
                if(_networkService == null)
                    throw new Exception("Network service is null !");

                var animalInfo = await _networkService?.GetAnimalInfo(animal.AnimalIdAsInt, animal.AnimalStatus);
                if (animalInfo != null)
                {
                    // The fetched info gets ActiveTag and PassiveTag1 from the cached record with
                    // the same numeric id; if that animal is not cached, the tags stay as the
                    // network returned them.
                    var animalActiveRecord = ActiveAnimals?.FirstOrDefault(a => a.AnimalIdAsInt == animalInfo.AnimalIdAsInt);
                    if (animalActiveRecord != null)
                    {
                        animalInfo.ActiveTag = animalActiveRecord.ActiveTag;
                        animalInfo.PassiveTag1 = animalActiveRecord.PassiveTag1;
                    }

                    _loggingService?.ReportVerbose(_logCategory, $"Retrieved animal info : {animalInfo}");
                }
                else
                {
                    _loggingService?.ReportVerbose(_logCategory, $"Couldn't retrieve animal info");
                }

                return animalInfo;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
                throw;
            }
        }

        /// <summary>
        /// Passes the network result through unchanged, which may be null; errors are logged and
        /// rethrown.
        /// </summary>
        public async Task<IList<InseminationAnimal>> GetAnimalForInseminationList()
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get list of animals for insemination");

            try
            {
                if (_networkService == null)
                    throw new Exception("Cow Info Network Service is null");
                var inseminationAnimals = await _networkService?.GetAnimalsForInsemination();
                _loggingService?.ReportVerbose(_logCategory, "Request to get animals for insemination returned with " + (inseminationAnimals != null ? $"{inseminationAnimals.Count} animals" : "Null"));
                return inseminationAnimals;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
                throw;
            }
        }

        public async Task<IList<SickAnimalModel>> GetSuspectedSickList()
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get list of suspected sick animals");

            try
            {
                if (_networkService == null)
                    throw new Exception("Network Service is null");

                // A null result makes the foreach below throw, and that error is logged and
                // rethrown.
                var suspectedSickAnimals = await _networkService?.GetSuspectedSickAnimals();

                _loggingService?.ReportVerbose(_logCategory, "Request to get list of suspected sick animals returned with " + (suspectedSickAnimals != null ? $"{suspectedSickAnimals.Count} animals" : "Null"));

                //we're translating the API's "row per illness" design, to our "row per animal with a list of illness" design.
                var resDict = new Dictionary<Tuple<string, UiIllnessType>, SickAnimalModel>();
                foreach (var suspectedAnimal in suspectedSickAnimals)
                {
                    foreach (var illnessType in suspectedAnimal.SuspectedIllnesses)
                    {
                        // Several API illness types can collapse to Other, so the key uses the
                        // converted type. For example, an animal "17" reported with Mastitis and
                        // two unmapped types yields two models: Mastitis and Other.
                        var uiIllnessType = ConvertIllnessType(illnessType);
                        var key = new Tuple<string, UiIllnessType>(suspectedAnimal.AnimalId, uiIllnessType);
                        // Duplicates keep the first occurrence's group number and status.
                        if (!resDict.ContainsKey(key))
                        {
                            resDict.Add(key, new SickAnimalModel
                            {
                                Illness = uiIllnessType,
                                AnimalId = suspectedAnimal.AnimalId,
                                AnimalIdAsInt = suspectedAnimal.AnimalIdAsInt,
                                GroupNumber = suspectedAnimal.GroupNumber,
                                AnimalStatus = suspectedAnimal.AnimalStatus
                            });
                        }
                    }
                }

                return resDict.Values.ToList();
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
                throw;
            }
        }

        /// <summary>
        /// Pass-through of the network result, which may be null; errors are logged and rethrown.
        /// </summary>
        public async Task<IList<SortedAnimal>> GetSortedAnimalsList()
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get list of sorted animals");

            try
            {
                if (_networkService == null)
                    throw new Exception("Cow Info Network Service is null");
                var sortedAnimals = await _networkService?.GetSortedAnimals();
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of sorted animals returned with " + (sortedAnimals != null ? $"{sortedAnimals.Count} animals" : "Null"));
                return sortedAnimals;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the sorted list: the result is returned as is and failures propagate
        /// after logging.
        /// </summary>
        public async Task<IList<VetVisitAnimal>> GetVetVisitsList()
        {
            _loggingService?.ReportVerbose(_logCategory, "Request to get list of vet visits");

            try
            {
                if (_networkService == null)
                    throw new Exception("Network Service is null");
                var vetVisits = await _networkService?.GetVetVisits();
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of vet visits returned with " + (vetVisits != null ? $"{vetVisits.Count} animals" : "Null"));
                return vetVisits;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
                throw;
            }
        }

        /// <summary>
        /// The settings event is published only for a non-null result. Errors are swallowed so that
        /// Init's other loaders still complete.
        /// </summary>
        public async Task GetSettings()
        {
            try
            {
                _loggingService?.ReportVerbose(_logCategory, "Request to get settings");
                Settings = await _networkService.GetSettings();
                if (Settings != null)
                {
                    _eventAggregator.GetEvent<SettingsLoadingCompletedEvent>().Publish(new SettingsEventArgs(Settings));
                }
            }
            catch (Exception e)
            {
                _loggingService?.ReportError(_logCategory, e);
            }
        }

        /// <summary>
        /// A null network result replaces the empty list set by Clear, so Vets can end up null.
        /// </summary>
        public async Task GetVets()
        {
            try
            {
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of veterinars");
                Vets = await _networkService.GetVeterinarians();

                _loggingService?.ReportVerbose(_logCategory, "Request to get list of vets returned with " + (Vets != null ? $"{Vets.Count} veterinarians" : "Null"));
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
            }
        }

        /// <summary>
        /// Breeders without a usable name are dropped. A null network result makes Where throw,
        /// which is caught, so Breeders keeps its earlier value.
        /// </summary>
        public async Task GetBreeders()
        {
            try
            {
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of breeders");
                var result = await _networkService.GetBreeders();
                Breeders = result.Where(b => !string.IsNullOrWhiteSpace(b.Name)).ToList();
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of breeders returned with " + (Breeders != null ? $"{Breeders.Count} veterinars" : "Null"));
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
            }
        }

        /// <summary>
        /// Never returns null: any failure, including a null network result reaching Where, falls
        /// through to an empty list. Bulls without a name are removed and the rest are sorted by
        /// name.
        /// </summary>
        public async Task<List<Bull>> GetBulls()
        {
            try
            {
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of bulls");
                if (_networkService == null)
                    throw new Exception("Network Service is null");
                var result = await _networkService?.GetBulls();
                _loggingService?.ReportVerbose(_logCategory, "Request to get list of bulls returned with " + (result != null ? $"{result.Count} bulls" : "Null"));

                return result.Where(b => !string.IsNullOrWhiteSpace(b.Name)).OrderBy(b => b.Name).ToList();
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex);
            }

            return new List<Bull>();
        }

        /// <summary>
        /// Updates the cached animal in place after an action, matching by string AnimalId against
        /// the action's AnimalId.ToString(). Actions for animals that are not cached, and action
        /// types not listed, change nothing, and no event is published.
        /// </summary>
        public void UpdateActiveAnimal(BaseAction baseAction)
        {
            var animal = ActiveAnimals?.FirstOrDefault(a => a.AnimalId == baseAction.AnimalId.ToString());
            if (animal == null)
                return;

            switch (baseAction)
            {
                case DryAction _:
                    animal.AnimalStatus = FenvelioAnimalStatus.Dry;//it's gonna be dry, and the group change action is probably only an update
                    
                    // A NewGroup of zero or less leaves the group unchanged, so a dry action
                    // without a group still records the status change.
                    if(((DryAction)baseAction).NewGroup > 0)
                        animal.GroupNumber = ((DryAction)baseAction).NewGroup;
                    break;
                case GroupChangeAction _:
                    animal.GroupNumber = ((GroupChangeAction)baseAction).NewGroup;
                    break;
                case CalvingAction _:
                    // Milk is one of the allowed statuses, so the animal stays valid for searches
                    // that run later.
                    animal.AnimalStatus = FenvelioAnimalStatus.Milk;
                    break;
            }
        }


        /// <summary>
        /// Maps the API illness enum to the UI enum; every value other than the three named ones
        /// becomes Other.
        /// </summary>
        private UiIllnessType ConvertIllnessType(IllnessType illnessType)
        {
            switch (illnessType)
            {
                case IllnessType.Mastitis:
                    return UiIllnessType.Mastitis;
                case IllnessType.Digestion:
                    return UiIllnessType.Digestion;
                case IllnessType.Ketosis:
                    return UiIllnessType.Ketosis;
                default:
                    return UiIllnessType.Other;
            }
        }
    }
}
