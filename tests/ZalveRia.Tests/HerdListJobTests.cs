/*
 * Drives the in-process phone through the Lists tab and checks what the herd list screens show:
 * filtering, grouping, opening an animal card and coming back. A second class checks the same list
 * rules below the UI. It points a real AnimalService at a loopback HttpListener that answers each
 * request path with canned JSON from a dictionary, so each test fills that dictionary before it
 * calls the service. The last test builds the list view model on top of that service to check the
 * row cap and the search rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Models;
using Evnotor.Mobile.CoreStandard.Services;
using Prism.Events;
using Telerik.XamarinForms.DataControls.ListView;
using Xunit;
using ZalveRia.Enums;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using ZalveRia.Services.Analytics;
using ZalveRia.ViewModels.Lists;

namespace ZalveRia.Tests
{
    public class HerdListJobTests : PhoneJobs
    {
        /// <summary>
        /// Signs in, switches to the Lists tab, taps the list's button and waits until the given
        /// row text appears. The returned screen is the first one that contains that row, so
        /// callers can assert on the loaded list straight away.
        /// </summary>
        private string OpenList(string button, string shown)
        {
            SignIn();
            Phone.Send("tab Lists");
            Phone.Send($"tap {button}");
            return Phone.WaitFor(shown, Patience);
        }

        [Fact]
        public void Insemination_list_filters_by_number_or_tag_end_opens_the_card_and_opens_again()
        {
            var list = OpenList("Animals for insemination", ". 1001 | Group 1 |");
            Assert.Contains("== <- AnimalListPage: Animals for insemination ==", list);
            Assert.Contains(". 3001 | Group 5 |", list);
            // The insemination list is short enough here that the partial-list note must not
            // appear.
            Assert.DoesNotContain("Showing the first 100", list);

            // A short search matches the start of the animal number: "300" keeps 3001 and 3002,
            // drops 1001, and the remaining rows are renumbered from 1.
            var byNumber = Phone.Send("type AnimalSearchBar 300");
            Assert.Contains("1. 3001 |", byNumber);
            Assert.Contains("2. 3002 |", byNumber);
            Assert.DoesNotContain("1001 |", byNumber);
            // Seven digits match the end of an animal's tag rather than a number prefix. The same
            // text one digit shorter matches nothing, because no animal number starts with it.
            Assert.Contains("1. 1001 |", Phone.Send("type AnimalSearchBar 6011001"));
            Assert.DoesNotContain("1001 |", Phone.Send("type AnimalSearchBar 601100"));

            Phone.Send("type AnimalSearchBar 6011001");
            Phone.Send("item 1");
            Phone.WaitFor("AnimalPage: 1001", Patience);
            // Coming back from the card restores the list with its search text kept. A second back
            // leaves the list, and opening it again starts with an empty search bar.
            Assert.Contains("[AnimalSearchBar: 6011001]", Phone.Send("back"));
            Assert.Contains("(Animals for insemination)", Phone.Send("back"));
            Phone.Send("tap Animals for insemination");
            Assert.Contains("[AnimalSearchBar: ]", Phone.WaitFor(". 1001 | Group 1 |", Patience));
        }

        [Fact]
        public void Suspected_sick_list_has_a_row_per_illness_grouped_by_illness()
        {
            var list = OpenList("Suspected sick", "# Ketosis (+");
            Assert.Contains("== <- AnimalListPage: Suspected sick ==", list);
            Assert.Contains("# Digestion (+", list);

            var filtered = Phone.Send("type AnimalSearchBar 1007");
            // One animal with two illnesses gives two rows, one under each illness header, and the
            // numbering runs on across the groups (1 then 2). Replace("\r", "") normalises line
            // endings so the expected text with bare \n matches.
            Assert.Contains("  # Digestion\n  1. 1007 | Group 3 | Digestion\n  # Ketosis\n  2. 1007 | Group 3 | Ketosis\n", filtered.Replace("\r", ""));
            Assert.DoesNotContain("Mastitis", filtered);
            // Sending the type command with no text clears the search, and the group headers come
            // back.
            Assert.Contains("# Ketosis (+", Phone.Send("type AnimalSearchBar"));

            Phone.Send("tap Ketosis");
            Phone.Send("item 1");
            Phone.WaitFor("AnimalPage: 1007", Patience);
            // Going up from the card returns to the list with the same row still first.
            Assert.Contains("1. 1007 | Group 3 | Ketosis", Phone.Send("up"));
        }

        [Fact]
        public void Sorted_list_groups_by_group_toggles_extra_info_and_reloads()
        {
            // This list is grouped by group number, so the headers are bare numbers such as "# 5".
            var list = OpenList("Sorted animals", "# 5 (+");
            Assert.Contains("== <- AnimalListPage: Sorted animals ==", list);
            Assert.Contains("# 3 (+", list);

            Assert.Contains("  # 5\n  1. 3005 | VET | (More 3005)\n", Phone.Send("type AnimalSearchBar 3005").Replace("\r", ""));
            // "More 3005" toggles an extra line for that row: the first tap shows the action, and
            // the second tap hides it again.
            Assert.Contains("(More 3005) | Move to close-up", Phone.Send("tap More 3005"));
            Assert.DoesNotContain("Move to close-up", Phone.Send("tap More 3005"));

            Phone.Send("item 1");
            Phone.WaitFor("AnimalPage: 3005", Patience);
            Phone.Send("back");
            // Reload clears the search text and shows the groups again.
            var reloaded = Phone.Send("tap Reload");
            Assert.Contains("[AnimalSearchBar: ]", reloaded);
            Assert.Contains("# 5 (+", reloaded);
        }

        [Fact]
        public void Vet_visit_list_groups_by_visit_and_names_the_unnamed_one()
        {
            var list = OpenList("Vet visits", "# Weekly herd check (+");
            Assert.Contains("== <- AnimalListPage: Vet visits ==", list);
            // The visit without a name gets a header built from the VetVisit text plus its
            // position, as the rules test below shows in detail.
            Assert.Contains("# Vet visits 2 (+", list);

            var filtered = Phone.Send("type AnimalSearchBar 1003");
            // Filtering to one animal leaves only its visit's group, with the reason shown at the
            // end of the row.
            Assert.Contains("  # Weekly herd check\n  1. 1003 | Group 1 | PD check\n", filtered.Replace("\r", ""));
            Assert.DoesNotContain("Vet visits 2", filtered);
            Assert.Contains("# Weekly herd check (+", Phone.Send("type AnimalSearchBar"));

            Phone.Send("tap Weekly herd check");
            Phone.Send("item 1");
            Phone.WaitFor("AnimalPage: 1003", Patience);
            Assert.Contains("1. 1003 | Group 1 | PD check", Phone.Send("back"));
        }
    }

    /// <summary>
    /// Each instance gets its own temporary data folder and its own loopback HTTP server. Dispose
    /// closes the server and deletes the folder.
    /// </summary>
    public class HerdListRulesTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps each test's device storage apart.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "zr-lists-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _farm = new HttpListener();
        /// <summary>
        /// Maps a request path to the JSON body the server returns for it. Tests add the entries
        /// they need before calling the service.
        /// </summary>
        private readonly Dictionary<string, string> _answers = new Dictionary<string, string>();
        private readonly AnimalService _service;

        public HerdListRulesTests()
        {
            // Points device storage at this test's folder. Dispose clears the variable again.
            Environment.SetEnvironmentVariable("DEVICE_DATA_DIR", _dataDir);
            // Binding to port 0 lets the operating system pick a free port. The probe is stopped
            // straight away so the HttpListener can claim the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _farm.Prefixes.Add(url + "/");
            _farm.Start();
            // Serves requests in the background until an exception ends the loop. That includes
            // GetContextAsync failing once Dispose closes the listener, or a request for a path
            // with no entry in _answers.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var context = await _farm.GetContextAsync();
                        var body = Encoding.UTF8.GetBytes(_answers[context.Request.Url.AbsolutePath]);
                        context.Response.ContentType = "application/json";
                        await context.Response.OutputStream.WriteAsync(body);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            var local = new LocalService(null, new EventAggregator());
            // The service bus settings carry the local server's URL, and NetworkService is built
            // on this LocalService, so AnimalService's requests reach _farm.
            local.UpdateServicebusSettings(new Servicebussettings { ServiceUrl = url, SasToken = "SharedAccessSignature sr=farm&sig=x" });
            _service = new AnimalService(new NetworkService(new HttpService(null), null, local), new EventAggregator(), null);
        }

        public void Dispose()
        {
            _farm.Close();
            Environment.SetEnvironmentVariable("DEVICE_DATA_DIR", null);
            if (Directory.Exists(_dataDir))
            {
                Directory.Delete(_dataDir, true);
            }
        }

        [Fact]
        public async Task Suspected_sick_gives_one_row_per_animal_and_illness_once()
        {
            // Animal 7 appears twice, in groups 2 and 5. The expected rows show that its first
            // entry's four codes give three rows and the second entry adds none, so every row for
            // 7 keeps group 2. Animal 8 gives a single row.
            _answers["/animals/sick"] = "[{\"animalId\":\"7\",\"animalIdAsInt\":7,\"groupNumber\":2,\"suspectedIllnesses\":[0,2,3,9]},"
                + "{\"animalId\":\"7\",\"animalIdAsInt\":7,\"groupNumber\":5,\"suspectedIllnesses\":[0]},"
                + "{\"animalId\":\"8\",\"animalIdAsInt\":8,\"groupNumber\":1,\"suspectedIllnesses\":[1]}]";

            var rows = await _service.GetSuspectedSickList();

            Assert.Equal(new[] { "7 Mastitis 2", "7 Ketosis 2", "7 Other 2", "8 Digestion 1" },
                rows.Select(r => $"{r.AnimalId} {r.Illness} {r.GroupNumber}"));
        }

        [Fact]
        public async Task Vet_visits_flatten_to_their_animals_named_by_visit_or_number()
        {
            // Visit 4 keeps its own name, and its second animal (animalIdAsInt 0) gives no row.
            // Visit 5's name is blank and visit 6 has none, so both are named from
            // AppResources.VetVisit plus their 1-based position (2 and 3). With no reason given,
            // each of those rows ends in an empty string, hence the trailing space.
            _answers["/vetvisit"] = "[{\"id\":4,\"name\":\"Morning round\",\"animals\":[{\"animalId\":\"7\",\"animalIdAsInt\":7,\"reason\":\"Lame\"},{\"animalIdAsInt\":0}]},"
                + "{\"id\":5,\"name\":\" \",\"animals\":[{\"animalId\":\"8\",\"animalIdAsInt\":8}]},"
                + "{\"id\":6,\"animals\":[{\"animalId\":\"9\",\"animalIdAsInt\":9}]}]";

            var rows = await _service.GetVetVisitsList();

            Assert.Equal(new[] { "7 4 Morning round Lame", $"8 5 {AppResources.VetVisit} 2 ", $"9 6 {AppResources.VetVisit} 3 " },
                rows.Select(r => $"{r.AnimalId} {r.VetVisitID} {r.VetVisitName} {r.Reason}"));
        }

        [Fact]
        public async Task List_shows_first_100_with_note_and_filters_by_number_prefix_or_tag_end()
        {
            // 150 animals numbered 1000 to 1149, each with a tag that ends in its own number.
            _answers["/animals/insemination"] = "[" + string.Join(",", Enumerable.Range(1000, 150).Select(i =>
                $"{{\"animalId\":\"{i}\",\"animalIdAsInt\":{i},\"passiveTag1\":\"9820000000{i}\"}}")) + "]";
            var list = new AnimalListPageViewModel(null, null, new AppAnalyticsService(null, null), _service, null, null, null)
            {
                ListType = ListType.InseminationList,
                GroupDescriptors = new ObservableCollection<GroupDescriptorBase>(),
                SortDescriptors = new ObservableCollection<SortDescriptorBase>()
            };

            // Init runs before GetAnimals so the list type set above has been applied when the
            // animals load.
            list.Init();
            await list.GetAnimals();

            Assert.Equal(AppResources.AnimalsForInsemination, list.ListHeader);
            // Only the first 100 of the 150 animals are shown, and IsPartialList is set so the
            // page can show its note.
            Assert.Equal(100, list.SearchResults.Count);
            Assert.True(list.IsPartialList);
            // Setting SearchText filters straight away and covers all loaded animals, not only the
            // 100 shown. "113" finds 1130 to 1139, which come after row 100.
            list.SearchText = "113";
            Assert.Equal(Enumerable.Range(1130, 10).Select(i => i.ToString()), list.SearchResults.Select(a => a.AnimalId));
            // Seven digits match the end of the tag "98200000001130", giving exactly one animal.
            list.SearchText = "0001130";
            Assert.Equal("1130", list.SearchResults.Single().AnimalId);
            // Six digits are treated as a number prefix, and no animal number starts with
            // "001130", so the result is empty.
            list.SearchText = "001130";
            Assert.Empty(list.SearchResults);
        }
    }
}
