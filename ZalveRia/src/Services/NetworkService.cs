/*
 * Wraps the backend REST routes the app calls. One group of methods reads animal lists, lookup
 * data and settings, and another posts recorded field actions. Every method follows the same
 * steps: read the base URL and SAS token from the shared LocalService settings, time the
 * HttpService call with a Stopwatch, write a verbose log entry before and after the call, and
 * return the typed result. Failures are reported to LoggingService and then rethrown, so callers
 * must handle them. Settings are read fresh on each call, so the methods have no required call
 * order once LocalService holds service-bus settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using Evnotor.Mobile.CoreStandard.Services;

namespace ZalveRia.Services
{
    /// <summary>
    /// Holds no per-request state in fields. Each call uses its own Stopwatch and locals, and all
    /// shared state lives in the injected services.
    /// </summary>
    public class NetworkService
    {
        /// <summary>
        /// Performs the actual GET and POST requests. Every call passes the base URL, a relative
        /// route and the SAS token as its last argument.
        /// </summary>
        private readonly Evnotor.Mobile.CoreStandard.Services.HttpService _httpService;
        /// <summary>
        /// Source of ServicebusSettings. It is read on every call rather than cached, so a change
        /// to the URL or token applies to the next request.
        /// </summary>
        private readonly LocalService _localService;
        /// <summary>
        /// Every use goes through the null-conditional operator, so a null logger turns logging off
        /// without affecting the requests.
        /// </summary>
        private readonly LoggingService _loggingService;
        /// <summary>
        /// Category tag attached to every verbose and error entry this class writes.
        /// </summary>
        private readonly string _logCategory = "NetworkService";

        /// <summary>
        /// Stores the three collaborators as given. Only the logger may be null, because
        /// _httpService and _localService are dereferenced directly in every method.
        /// </summary>
        public NetworkService(Evnotor.Mobile.CoreStandard.Services.HttpService httpService, LoggingService loggingService, LocalService localService)
        {
            _httpService = httpService;
            _loggingService = loggingService;
            _localService = localService;
        }

        #region Get Methods

        /// <summary>
        /// Gets the active animals.
        /// </summary>
        /// <returns>The active animals.</returns>
        public async Task<IList<Animal>> GetActiveAnimals()
        {
            // Any exception from reading settings, from the request or from a logging call lands
            // in the catch below, where it is logged and rethrown.
            try
            {
                // The entry log is written before settings are read, so a failure while reading
                // them still leaves a record of the attempted call.
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get Active animals", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetActiveAnimals));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                // The timer brackets only the awaited request, so the logged milliseconds cover
                // network and server time but not the logging calls.
                Stopwatch timer = new Stopwatch();
                timer.Start();
                string sasToken = _localService.ServicebusSettings.SasToken;

                // Every GET in this class passes the same two nulls in the middle; only the route
                // and the token vary between calls.
                var response = await _httpService.Get<IList<Animal>>(serviceUrl, $"animals", null, null, sasToken);
                timer.Stop();

                // Using response?.Count keeps this line from throwing when no body comes back; the
                // count then prints as empty.
                _loggingService?.ReportVerbose(_logCategory, $"Results for Get all active animals: {response?.Count} animals.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetActiveAnimals));

                // A null response is passed through unchanged, so callers must allow for null as
                // well as for an empty list.
                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetActiveAnimals));
                // Using throw; rather than throw ex; keeps the original stack trace for the
                // caller.
                throw;
            }
        }

        /// <summary>
        /// Gets the animals for insemination.
        /// </summary>
        /// <returns>The animals for insemination.</returns>
        public async Task<IList<InseminationAnimal>> GetAnimalsForInsemination()
        {
            // Follows the same steps as GetActiveAnimals, but against the animals/insemination
            // route and returning InseminationAnimal items.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get animals for insemination", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalsForInsemination));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                // The SAS token is read inline here instead of into a local; either way it is read
                // once per call.
                var response = await _httpService.Get<IList<InseminationAnimal>>(serviceUrl, $"animals/insemination", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get animals for insemination: {response?.Count} animals.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalsForInsemination));

                // A null response is returned as is, not replaced with an empty list.
                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalsForInsemination));
                throw;
            }
        }

        /// <summary>
        /// Gets the sick animals.
        /// </summary>
        /// <returns>The sick animals.</returns>
        public async Task<IList<SuspectedSickAnimal>> GetSuspectedSickAnimals()
        {
            // Queries the animals/sick route; the server payload must match the
            // SuspectedSickAnimal model for the typed Get to succeed.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get suspected sick animals", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSuspectedSickAnimals));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<IList<SuspectedSickAnimal>>(serviceUrl, $"animals/sick", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get suspected sick animals: {response?.Count} animals.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSuspectedSickAnimals));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSuspectedSickAnimals));
                throw;
            }
        }

        /// <summary>
        /// Gets the sorted animals.
        /// </summary>
        /// <returns>The sorted animals.</returns>
        public async Task<IList<SortedAnimal>> GetSortedAnimals()
        {
            // Queries animals/sorted, which is a different route from animals/sort/code, the one
            // SaveSortCodeAction posts to.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get sorted animals", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSortedAnimals));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<IList<SortedAnimal>>(serviceUrl, $"animals/sorted", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get sorted animals: {response?.Count} animals.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSortedAnimals));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSortedAnimals));
                throw;
            }
        }

        /// <summary>
        /// Gets the animal info.
        /// </summary>
        /// <returns>The animal info.</returns>
        /// <param name="animalID">Animal Identifier.</param>
        /// <param name="status">Animal status</param>
        public async Task<Models.Animal.AnimalInfo> GetAnimalInfo(int animalID, FenvelioAnimalStatus status)
        {
            // Fetches one animal's extended record; the animal ID goes into the path and the
            // status goes into the query string.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get animal info for animal id:{animalID}, status:{status}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalInfo));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                // Interpolating an enum writes its member name, not its number. For example, ID 42
                // with status s gives animals/extended/42?status= followed by the name of s, so
                // renaming an enum member changes the request.
                string action = $"animals/extended/{animalID}?status={status}";

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<Models.Animal.AnimalInfo>(serviceUrl, action, null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                // Interpolating response calls its ToString, so the log shows whatever
                // AnimalInfo's ToString produces, or just the type name if it doesn't override it.
                _loggingService?.ReportVerbose(_logCategory, $"Results for Get animal info: {response}. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalInfo));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetAnimalInfo));
                throw;
            }
        }

        /// <summary>
        /// Gets the visit animals.
        /// </summary>
        /// <returns>The visit animals.</returns>
        public async Task<IList<VetVisitAnimal>> GetVetVisits()
        {
            // Unlike the other getters, this one reshapes the data. It fetches VetVisit records
            // and flattens them into a single list of VetVisitAnimal rows, each tagged with its
            // visit's ID and display name.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get vet visits", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetVisits));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                // The request type is IList<VetVisit>, not the method's return type; the loop
                // below does the conversion.
                var response = await _httpService.Get<IList<VetVisit>>(serviceUrl, "vetvisit", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                // This count is of visits, not of the animal rows this method finally returns.
                _loggingService?.ReportVerbose(_logCategory, $"Results for Get vet visit: {response?.Count} vet visits. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetVisits));

                // Created empty up front so that a null response yields an empty list instead of
                // null.
                IList<VetVisitAnimal> vetVisitAnimals = new List<VetVisitAnimal>();
                if (response != null)
                {
                    //loop on the vet visits list
                    int i = 0;
                    // i is each visit's 1-based position in the response. It advances for every
                    // visit, named or not, so fallback labels follow list order instead of
                    // counting only the unnamed visits.
                    foreach (var item in response)
                    {
                        i = i + 1;
                        var visitName = item.Name;
                        // Treats null, empty and whitespace-only names alike as missing.
                        if(String.IsNullOrEmpty(visitName) || string.IsNullOrWhiteSpace(visitName))
                        {
                            // Builds the fallback label from the localized AppResources.VetVisit
                            // text and the position. For example, an unnamed third visit gets that
                            // text followed by 3.
                            visitName = $"{AppResources.VetVisit} {i}";
                        }

                        // The animals are the response's own objects. They are changed in place
                        // and added to the result, not copied.
                        foreach (var animal in item.Animals)
                        {
                            //null handling: check that animal id is not empty/0, to prevent displaying empty rows
                            if (animal.AnimalIdAsInt > 0)
                            {
                                // The visit ID and name are written onto each row so that rows
                                // from different visits can still be told apart after flattening.
                                animal.VetVisitID = item.ID;
                                animal.VetVisitName = visitName;

                                // Rows are not deduplicated, so an animal listed under two visits
                                // produces two entries.
                                vetVisitAnimals.Add(animal);
                            }
                        }
                    }
                }

                // Rows come out in response order: visits first to last, and the animals within
                // each visit in the order given.
                return vetVisitAnimals;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetVisits));
                throw;
            }
        }

        /// <summary>
        /// Gets the app settings.
        /// </summary>
        /// <returns>The app settings.</returns>
        public async Task<Models.Settings> GetSettings()
        {
            // Fetches the Models.Settings object from the settings route. The URL and token used
            // for this call still come from LocalService, not from this result.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get the app settings", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSettings));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<Models.Settings>(serviceUrl, "settings", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                // Logs the object through its ToString, the same way GetAnimalInfo does.
                _loggingService?.ReportVerbose(_logCategory, $"Results for Get app settings: {response}. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSettings));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetSettings));
                throw;
            }
        }

        /// <summary>
        /// Gets the vet action additional data.
        /// </summary>
        /// <returns>The vet action additional data.</returns>
        public async Task<VetActionAdditionalData> GetVetActionAdditionalData()
        {
            // Loads extra data for vet actions with a GET under the event/vet prefix, the same
            // prefix SaveVetAction posts to.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get vet action additional data", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetActionAdditionalData));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<VetActionAdditionalData>(serviceUrl, "event/vet/additionaldata", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get vet action additional data: {response}. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetActionAdditionalData));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVetActionAdditionalData));
                throw;
            }
        }

        /// <summary>
        /// Gets the codes.
        /// </summary>
        /// <returns>The codes.</returns>
        public async Task<List<SystemCodeModel>> GetCodes()
        {
            // Returns the system codes as a concrete List rather than IList; null passes through
            // if the server sends no body.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get system codes", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetCodes));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<List<SystemCodeModel>>(serviceUrl, "code", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get system codes: {response?.Count} codes. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetCodes));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetCodes));
                throw;
            }
        }

        /// <summary>
        /// Gets the veterinars.
        /// </summary>
        /// <returns>The veterinars.</returns>
        public async Task<List<User>> GetVeterinarians()
        {
            // Calls the shared user route, filtered to the Veterinarian user type.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get veterinars list", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVeterinarians));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                // The enum is written by member name, so the query becomes usertype=Veterinarian;
                // renaming that member changes the request.
                var response = await _httpService.Get<List<User>>(serviceUrl, $"user?usertype={UserType.Veterinarian}", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get veterinarians list: {response?.Count} veterinarians. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVeterinarians));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetVeterinarians));
                throw;
            }
        }

        /// <summary>
        /// Gets the breeders.
        /// </summary>
        /// <returns>The breeders.</returns>
        public async Task<List<User>> GetBreeders()
        {
            // Returns users of the Breeder type using the same User model as GetVeterinarians.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get breeders list", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBreeders));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                // Same endpoint as GetVeterinarians, filtered by the breeder user type.
                var response = await _httpService.Get<List<User>>(serviceUrl, $"user?usertype={UserType.Breeder}", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get breeders list: {response?.Count} breeders. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBreeders));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBreeders));
                throw;
            }
        }

        /// <summary>
        /// Gets the bulls.
        /// </summary>
        /// <returns>The bulls.</returns>
        public async Task<List<Bull>> GetBulls()
        {
            // Fetches the bull list from the bull route. Like the other getters, it adds no
            // filtering or caching of its own.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to Get bulls list", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBulls));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                var response = await _httpService.Get<List<Bull>>(serviceUrl, $"bull", null, null, _localService.ServicebusSettings.SasToken);
                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for Get bulls list: {response?.Count} bulls. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBulls));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(GetBulls));
                throw;
            }
        }
        #endregion

        #region Save Actions

        /// <summary>
        /// Saves the bcs action.
        /// </summary>
        /// <returns>The bcs action.</returns>
        /// <param name="bcsAction">Bcs action.</param>
        public async Task<bool> SaveBcsAction(BcsAction bcsAction)
        {
            // Posts the BcsAction as the request body to event/bcs and returns the boolean the
            // server sends back.
            try
            {
                // bcsAction.AnimalId is read inside the try, so a null argument throws here, is
                // logged as an error and is rethrown before any request is sent.
                _loggingService?.ReportVerbose(_logCategory, $"Call to save bcs action. animal id:{bcsAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBcsAction));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                // The generic arguments fix the body type and read the response as bool. Callers
                // must handle two kinds of failure: a false result and an exception rethrown from
                // the catch below.
                var response = await _httpService.Post<BcsAction, bool>(serviceUrl, $"event/bcs", bcsAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save bcs action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBcsAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBcsAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the change group action.
        /// </summary>
        /// <returns>The change group action.</returns>
        /// <param name="changeGroupAction">Change group action.</param>
        public async Task<bool> SaveChangeGroupAction(GroupChangeAction changeGroupAction)
        {
            // Posts a GroupChangeAction to event/changegroup and returns the server's boolean.
            try
            {
                // A null changeGroupAction throws on AnimalId here and takes the catch path
                // without sending anything.
                _loggingService?.ReportVerbose(_logCategory, $"Call to save bcs action. animal id:{changeGroupAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveChangeGroupAction));

                // Get the current service bus settings
                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                // The generic arguments tie the body to GroupChangeAction, so changing that model
                // changes what is sent on this route.
                var response = await _httpService.Post<GroupChangeAction, bool>(serviceUrl, $"event/changegroup", changeGroupAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save change group action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveChangeGroupAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveChangeGroupAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the dry action.
        /// </summary>
        /// <returns>The dry action.</returns>
        /// <param name="dryAction">Dry action.</param>
        public async Task<bool> SaveDryAction(DryAction dryAction)
        {
            // Posts the DryAction to event/dry, with the same timing, logging and rethrow steps as
            // SaveBcsAction.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save dry action. animal id:{dryAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveDryAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var response = await _httpService.Post<DryAction, bool>(serviceUrl, $"event/dry", dryAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save dry action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveDryAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveDryAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the sort code action.
        /// </summary>
        /// <returns>The sort code action.</returns>
        /// <param name="sortCodeRequest">Sort code request.</param>
        public async Task<bool> SaveSortCodeAction(SortCodeRequest sortCodeRequest)
        {
            // Posts to animals/sort/code rather than to an event/ route, unlike most of the other
            // save methods.
            try
            {
                // A null sortCodeRequest throws on AnimalId here and takes the catch path.
                _loggingService?.ReportVerbose(_logCategory, $"Call to sort action. animal id:{sortCodeRequest.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveSortCodeAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var response = await _httpService.Post<SortCodeRequest, bool>(serviceUrl, "animals/sort/code", sortCodeRequest, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save change group action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveSortCodeAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveSortCodeAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the tag assign action.
        /// </summary>
        /// <returns>The tag assign action.</returns>
        /// <param name="tagAssignmentAction">Tag assignment action.</param>
        public async Task<bool> SaveTagAssignAction(TagAssignmentAction tagAssignmentAction)
        {
            // Posts the TagAssignmentAction to event/tag and returns the server's boolean.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to assign tag action. animal id:{tagAssignmentAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveTagAssignAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var response = await _httpService.Post<TagAssignmentAction, bool>(serviceUrl, $"event/tag", tagAssignmentAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save tag assignment action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveTagAssignAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveTagAssignAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the vet action.
        /// </summary>
        /// <returns>The vet action.</returns>
        /// <param name="vetAction">Vet action.</param>
        public async Task<bool> SaveVetAction(VetAction vetAction)
        {
            // Posts the VetAction to event/vet; this method does not read the data that
            // GetVetActionAdditionalData returns.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save vet action. animal id:{vetAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveVetAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var response = await _httpService.Post<VetAction, bool>(serviceUrl, $"event/vet", vetAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save vet action = {response}. Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveVetAction));

                return response;
            }
            catch (Exception ex)
            {
                // The error entry carries the method name, so failures from the many save routes
                // can be told apart in the logs.
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveVetAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the code assign action.
        /// </summary>
        /// <returns>The code assign action.</returns>
        /// <param name="codeAssignAction">Code assign action.</param>
        public async Task<bool> SaveCodeAssignAction(CodeAssignAction codeAssignAction)
        {
            // Posts the CodeAssignAction to event/code and returns the server's boolean.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save code assign action. animal id:{codeAssignAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCodeAssignAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var response = await _httpService.Post<CodeAssignAction, bool>(serviceUrl, $"event/code", codeAssignAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save code assign action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCodeAssignAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCodeAssignAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the breeding action.
        /// </summary>
        /// <returns>The breeding action.</returns>
        /// <param name="breedingAction">Breeding action.</param>
        /// <param name="inseminationType">Insemination type.</param>
        public async Task<bool> SaveBreedingAction(BreedingAction breedingAction, InseminationType inseminationType)
        {
            // Picks the event route from inseminationType and posts the same BreedingAction body
            // to it, so one model serves insemination, rejection, postponement and
            // not-for-insemination records.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save breeding action of type {inseminationType}. animal id:{breedingAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBreedingAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                // Created here but started only after the route is chosen, so the elapsed time
                // covers the request alone.
                Stopwatch timer = new Stopwatch();

                string sasToken = _localService.ServicebusSettings.SasToken;

                // Route prefix; each case below appends the suffix for its insemination type.
                var action = $"event/";
                switch (inseminationType)
                {
                    case InseminationType.Breed:
                        action += "insemination";
                        break;
                    case InseminationType.Reject:
                        action += "rejection";
                        break;
                    // Postpone is sent to rejectionnextcycle, so it goes to a rejection route
                    // rather than one named after itself.
                    case InseminationType.Postpone:
                        action += "rejectionnextcycle";
                        break;
                    case InseminationType.NotForInsemination:
                        action += "notforinsemination";
                        break;
                    // Any value not listed leaves the route as the bare event/ prefix, and the
                    // request is still sent there.
                    default:
                        break;
                }

                timer.Start();
                // For example, InseminationType.Reject posts to event/rejection and
                // InseminationType.Breed posts to event/insemination.
                var response = await _httpService.Post<BreedingAction, bool>(serviceUrl, action, breedingAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save code assign action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBreedingAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveBreedingAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the pd check action.
        /// </summary>
        /// <returns>The pd check action.</returns>
        /// <param name="pdCheckAction">Pd check action.</param>
        /// <param name="pdStatus">Pd status.</param>
        public async Task<bool> SavePdCheckAction(PdCheckAction pdCheckAction, PDStatus pdStatus)
        {
            // Works like SaveBreedingAction: pdStatus picks the event route, and one PdCheckAction
            // body is posted to it.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save pd chekc action of type {pdStatus}. animal id:{pdCheckAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SavePdCheckAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();

                string sasToken = _localService.ServicebusSettings.SasToken;
                // The switch completes this prefix; for example, PDStatus.PDMinus gives
                // event/pdminus.
                var action = $"event/";
                switch (pdStatus)
                {
                    case PDStatus.PDPlus:
                        action += "pdplus";
                        break;
                    case PDStatus.PDMinus:
                        action += "pdminus";
                        break;
                    // UnclearPD is sent to pdunclear, with the words in the reverse order of the
                    // enum member.
                    case PDStatus.UnclearPD:
                        action += "pdunclear";
                        break;
                    // An unlisted status leaves the route as the bare event/ prefix, and the post
                    // still goes out.
                    default:
                        break;
                }
                // The timer starts after the route is built, so, as in SaveBreedingAction, only
                // the request is timed.
                timer.Start();
                var response = await _httpService.Post<PdCheckAction, bool>(serviceUrl, action, pdCheckAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save pd check action = {response}.  Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SavePdCheckAction));

                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SavePdCheckAction));
                throw;
            }
        }

        /// <summary>
        /// Saves the calving action.
        /// </summary>
        /// <returns>The calving action.</returns>
        /// <param name="calvingAction">Calving action.</param>
        public async Task<bool> SaveCalvingAction(CalvingAction calvingAction)
        {
            // Posts the CalvingAction to the fixed event/calving route; unlike the breeding and pd
            // saves, no switch picks the route.
            try
            {
                _loggingService?.ReportVerbose(_logCategory, $"Call to save calving action. animal id:{calvingAction.AnimalId}", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCalvingAction));

                string serviceUrl = _localService.ServicebusSettings.ServiceUrl;

                Stopwatch timer = new Stopwatch();
                timer.Start();

                string sasToken = _localService.ServicebusSettings.SasToken;
                var action = $"event/calving";
                var response = await _httpService.Post<CalvingAction, bool>(serviceUrl, action, calvingAction, null, sasToken);

                timer.Stop();

                _loggingService?.ReportVerbose(_logCategory, $"Results for save calving action = {response}.  .Took: {timer.ElapsedMilliseconds} milliseconds", ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCalvingAction));

                // Returns the server's boolean; any exception instead propagates through the catch
                // below after being logged.
                return response;
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(_logCategory, ex, ErrorReportingLoggingParameters.LogToCrashlytics, nameof(SaveCalvingAction));
                throw;
            }
        }
        #endregion
    }
}
