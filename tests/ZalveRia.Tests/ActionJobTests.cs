/*
 * Runs app-level checks for the animal action pages in two ways. Most tests send text commands
 * (tab, type, tap, pick, item, select, check, nfc, wait, answer) through the base class's Phone
 * and assert on the text that comes back. They then confirm saved results by reading the animal's
 * JSON from the farm server's HTTP API. The rest resolve view models from the running app's Prism
 * container and call their properties and commands directly. Open and Save chain the usual
 * navigation: search or list, then the animal card, then action n, then Save and leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using Xunit;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Services;
using ZalveRia.ViewModels;
using ZalveRia.ViewModels.Actions;
using Info = ZalveRia.Models.Animal.AnimalInfo;

namespace ZalveRia.Tests
{
    public class ActionJobTests : PhoneJobs
    {
        /// <summary>
        /// Base address of the farm server, taken from FARM_URL or the local default on port 5080.
        /// The group-change test also reads its port to put a relay in front of it.
        /// </summary>
        private static readonly string Farm = Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080";
        /// <summary>
        /// Binding flags for reaching the private instance members IsActionEnabled and
        /// InitEventsList of AnimalPageViewModel by reflection.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Sends the lines in order. Aggregate drops the running value, so only the reply to the
        /// last line is returned, and no lines returns an empty string.
        /// </summary>
        private string Do(params string[] lines) => lines.Aggregate("", (_, line) => Phone.Send(line));

        // Opens the card from search or from a list of the lists tab, then action n of its menu; returns the menu.
        private string Open(string id, int action, string list = null)
        {
            // With no list given, the card is reached through the Search tab. Otherwise the named
            // list is opened, filtered by id, and its first row is tapped.
            if (list == null)
                Do("tab Search", $"type SearchEntry {id}", "tap Search");
            else
            {
                Do("tab Lists", $"tap {list}");
                Idle();
                Do($"type AnimalSearchBar {id}", "item listView 1");
            }
            // The trailing "(" pins the whole id, so waiting for 100 does not match a page titled
            // 1006(.
            Phone.WaitFor($"AnimalPage: {id}(", Patience);
            Idle();
            Phone.Send("tap Actions");
            // The menu text is captured before an action is chosen, so callers can check which
            // entries read "(not available)".
            var menu = Phone.WaitFor("ActionsList:", Patience);
            Phone.Send($"item ActionsList {action}");
            return menu;
        }

        /// <summary>
        /// Taps Save and waits for the success message. It then sends the leave command (for
        /// example "tap OK" or "wait 4") and returns the reply, which is the page the app lands on.
        /// </summary>
        private string Save(string leave)
        {
            Phone.Send("tap Save");
            Phone.WaitFor("The action was saved.", Patience);
            return Phone.Send(leave);
        }

        /// <summary>
        /// Logs in and puts the sasToken from serviceBusSettings into Authorization as-is.
        /// TryAddWithoutValidation skips header-format parsing. It then returns the extended animal
        /// JSON as text, blocking on each call through .Result.
        /// </summary>
        private static string Server(string animal)
        {
            using var http = new HttpClient { BaseAddress = new Uri(Farm + "/") };
            // The login reply is parsed only for serviceBusSettings.sasToken. A reply without that
            // path makes GetProperty throw and fails the test.
            var login = http.PostAsJsonAsync("auth/login", new { username = "farmer", password = "farm123" }).Result.Content.ReadAsStringAsync().Result;
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", JsonDocument.Parse(login).RootElement.GetProperty("serviceBusSettings").GetProperty("sasToken").GetString());
            return http.GetStringAsync("animals/extended/" + animal).Result;
        }

        private static T Vm<T>() => PrismApplicationBase.Current.Container.Resolve<T>();

        /// <summary>
        /// Builds the minimal AnimalAction that the directly driven view models need: an animal id,
        /// its active and passive tags, and the menu action type.
        /// </summary>
        private static AnimalAction Of(int id, ActionType type, int activeTag = 0, string passive = null) =>
            new AnimalAction { Animal = new Info { AnimalIdAsInt = id, ActiveTag = activeTag, PassiveTag1 = passive }, ActionInfo = new ActionMenuItem { Action = type } };

        [Fact]
        public void Sort_from_the_sorted_list()
        {
            SignIn();
            Assert.DoesNotContain("Sort | (not available)", Open("1006", 1, "Sorted animals"));
            Phone.Send("pick SortCode VET");
            Assert.Contains("AnimalListPage: Sorted animals", Save("tap OK"));
            Assert.Contains("1006 | VET", Phone.Send("tap 2"));
        }

        [Fact]
        public void Insemination_from_its_list_preselects_bull_and_breeder_next_time()
        {
            SignIn();
            Open("1015", 2, "Animals for insemination");
            // Do returns only the reply to the final pick, so the Postpone check runs against the
            // screen after bull and breeder are both chosen.
            Assert.Contains("3. Postpone", Do("type Bull At", "pick Bull Atlas", "type Breeder Noa", "pick Breeder Noa Breeder"));
            // Leaving with "wait 4" rather than a tap lets the page return to the list by itself.
            // The animal is then expected to be gone from that list.
            var list = Save("wait 4");
            Assert.Contains("AnimalListPage: Animals for insemination", list);
            Assert.DoesNotContain("1015 |", list);
            Phone.Send("back");
            Open("1015", 2);
            // Reopening the same action from search shows the bull and breeder from the previous
            // save already filled in.
            Assert.Contains("[Bull: Atlas]\n[Breeder: Noa Breeder]", Phone.Screen());
        }

        [Fact]
        public void Vet_event_from_the_sick_list_then_its_diagnosis_comes_first_and_fills_the_rest()
        {
            SignIn();
            Open("1009", 3, "Suspected sick");
            Do("type Diagnosis Anes", "pick Diagnosis Anestrus", "type Treatment Inj", "pick Treatment Injection", "type Drug Gn", "pick Drug GnRH", "type Vet Avi", "pick Vet Dr. Avi Cohen");
            var list = Save("tap OK");
            Assert.Contains("AnimalListPage: Suspected sick", list);
            Assert.DoesNotContain("# Other", list);
            Phone.Send("back");
            Open("1009", 3);
            // After the earlier save, typing "s" lists Anestrus first. Picking it fills Treatment
            // and Drug with the values saved alongside it.
            Assert.Contains("> 1. Anestrus", Phone.Send("type Diagnosis s"));
            Assert.Contains("[Treatment: Injection]\n[Drug: GnRH]", Phone.Send("pick Diagnosis Anestrus"));
        }

        [Fact]
        public void Pd_plus_needs_days_pregnant_and_derives_the_insemination_date()
        {
            SignIn();
            Open("1010", 4);
            // DaysPregnant opens with 18 filled in. Clearing it disables Save, and typing 30 shows
            // today minus 30 days as the derived insemination date.
            Assert.Contains("[DaysPregnant: 18]", Phone.Screen());
            Assert.Contains("(Save) disabled", Phone.Send("type DaysPregnant "));
            Assert.Contains(DateTime.Today.AddDays(-30).ToString("M/d/yyyy", null), Phone.Send("type DaysPregnant 30"));
            Phone.Send("pick Vet Dr. Maya Vet");
            // After this save the app returns to the Search tab, where the card then reports 30
            // days.
            Assert.Contains("tabs: *Search*", Save("wait 4"));
            Assert.Contains("30 days", Do("type SearchEntry 1010", "tap Search"));
        }

        [Fact]
        public void Calving_of_a_dry_cow_with_two_offspring()
        {
            SignIn();
            var menu = Open("1014", 5);
            Assert.All(new[] { "Insemination", "PD check", "Dry off" }, off => Assert.Contains(off + " | (not available)", menu));
            // The first offspring gets gender, id, registration number, state and destination. The
            // second gets only gender and destination, which is still enough to save.
            Do("type mannerOfCalving Dif", "pick mannerOfCalving Difficult", "item FirstOffspringGender 2", "type FirstOffspringId 5001",
                "type FirstOffspringRegistrationNumber 982000111115001", "pick FirstOffspringState Normal", "pick FirstOffspringDestination Normal",
                "item SecondOffspringGender 1", "pick SecondOffspringDestination Sold");
            Assert.Contains("tabs: *Search*", Save("tap OK"));
            var card = Do("type SearchEntry 1014", "tap Search");
            // After calving, the card shows Milk and the 2nd lactation. The server holds the new
            // calf 5001 with the typed registration number as its passive tag.
            Assert.Contains("\nMilk\n", card);
            Assert.Contains("2nd lactation", card);
            Assert.Contains("\"passiveTag1\":\"982000111115001\"", Server("5001"));
        }

        [Fact]
        public void Group_change_needs_a_group_and_saves_again_after_failing_while_the_server_is_down()
        {
            // The app is pointed at the relay's port instead of the farm's. relay.Stop() then
            // makes the save fail, and relay.Start() lets the same form save.
            using var relay = new Relay(new Uri(Farm).Port);
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", $"http://127.0.0.1:{relay.Port}/");
            SignIn();
            Open("1004", 6);
            Assert.Contains("(Save) disabled", Phone.Screen());
            Assert.Contains("(Save) disabled", Phone.Send("type NewGroup 7a"));
            Phone.Send("type NewGroup 7");
            relay.Stop();
            Phone.Send("tap Save");
            Phone.WaitFor("The action could not be saved.", Patience);
            // After the failure alert is dismissed, the form still holds group 7, so the second
            // Save needs no retyping.
            Assert.Contains("[NewGroup: 7]", Phone.Send("tap OK"));
            relay.Start();
            Save("wait 4");
            Assert.Contains("Group 7", Do("type SearchEntry 1004", "tap Search"));
        }

        [Fact]
        public void Tag_assignment_checks_digits_takes_an_nfc_read_and_reloads_the_herd()
        {
            SignIn();
            Open("3101", 7);
            // An NFC read fills the passive-tag field with 20777. The field is then cleared so the
            // same read can go to the active tag.
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20777");
            Phone.WaitFor("[PassiveTag: 20777]", Patience);
            Phone.Send("type PassiveTag");
            // With tag type 1 chosen, "12a" shows the digit error and keeps Save disabled.
            Assert.Contains("Invalid number of digits\nRemove current tag\n[RemoveActiveTag: off]\n(Save) disabled", Do("item TagTypes 1", "type ActiveTag 12a"));
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20777");
            Phone.WaitFor("[ActiveTag: 20777]", Patience);
            Save("tap OK");
            // Once the tag is assigned, reading the same tag opens animal 3101's page. This shows
            // the herd was reloaded with the new tag.
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20777");
            Phone.WaitFor("AnimalPage: 3101(", Patience);
        }

        [Fact]
        public void Code_assignment_of_a_heifer_saves_each_selected_code()
        {
            SignIn();
            var menu = Open("3003", 8);
            Assert.Contains("Dry off | (not available)", menu);
            Assert.DoesNotContain("Calving | (not available)", menu);
            // The two selected codes appear on the card joined by a comma, as LAME,KICK.
            Do("select Codes 2", "select Codes 6");
            Save("wait 4");
            Assert.Contains("LAME,KICK", Do("type SearchEntry 3003", "tap Search"));
        }

        [Fact]
        public void Dry_off_from_my_list_keeps_the_group_and_removes_the_tag()
        {
            SignIn();
            // The animal must be on My List before that list can be opened with it.
            Do("type SearchEntry 1005", "tap Search", "tap Add to My List", "back");
            Open("1005", 9, "My List");
            Phone.Send("check RemoveTag");
            // The row keeps group 2 and shows Dry, and the server reports activeTag 0 because
            // RemoveTag was checked.
            Assert.Contains("1005 | Group 2 | Dry", Save("tap OK"));
            Assert.Contains("\"activeTag\":0", Server("1005"));
        }

        [Fact]
        public void Bcs_of_a_milking_cow_from_the_vet_visit_list()
        {
            SignIn();
            var menu = Open("1008", 10, "Vet visits");
            Assert.Contains("Calving | (not available)", menu);
            Assert.DoesNotContain("Dry off | (not available)", menu);
            Assert.Contains("[BcsStepper: 3.5]", Phone.Send("pick Bcs 3.5"));
            Assert.Contains("AnimalListPage: Vet visits", Save("wait 4"));
            Assert.Contains("\"bcs\":3.5", Server("1008"));
        }

        [Fact]
        public void Leaving_a_page_with_edits_asks_first_by_back_key_and_by_close()
        {
            SignIn();
            Open("4003", 6);
            // Both the back key and Close raise the unsaved-changes alert. Cancel stays on the
            // action page, and Yes goes back to the animal page.
            Assert.Contains("alert: Unsaved changes", Do("type NewGroup 8", "back"));
            Assert.Contains("GroupChangeActionPage", Phone.Send("answer Cancel"));
            Assert.Contains("AnimalPage: 4003(", Do("back", "answer Yes"));
            Assert.Contains("alert: Unsaved changes", Do("item ActionsList 10", "pick Bcs 2.5", "tap Close"));
            Assert.Contains("BcsActionPage", Phone.Send("answer Cancel"));
            Assert.Contains("AnimalPage: 4003(", Do("tap Close", "answer Yes"));
        }

        [Fact]
        public void Menu_enables_actions_by_status_sort_needs_codes_bcs_only_for_cows()
        {
            SignIn();
            // AnimalPageViewModel is located by name in the view-model assembly and resolved from
            // the container, so its private members can be driven.
            var type = typeof(ActionPageViewModel).Assembly.GetType("ZalveRia.ViewModels.AnimalPageViewModel");
            var vm = PrismApplicationBase.Current.Container.Resolve(type);
            // Gives the view model an animal with the given status. It returns the comma-joined
            // ActionType names, in enum order, for which IsActionEnabled returns true.
            string Enabled(int status)
            {
                type.GetProperty("Animal").SetValue(vm, new Animal { AnimalStatus = (FenvelioAnimalStatus)status });
                return string.Join(",", Enum.GetValues<ActionType>().Where(a => (bool)type.GetMethod("IsActionEnabled", Hidden).Invoke(vm, new object[] { a })));
            }
            Assert.Equal("Sort,Insemination,VetEvent,PdCheck,GroupChange,TagAssign,CodeAssign,Dry,BCS", Enabled(0));
            Assert.Equal("Sort,VetEvent,Calving,GroupChange,TagAssign,CodeAssign,BCS", Enabled(1));
            Assert.All(new[] { 2, 3, 4 }, heifer => Assert.Equal("Sort,Insemination,VetEvent,PdCheck,Calving,GroupChange,TagAssign,CodeAssign,BCS", Enabled(heifer)));
            Assert.Equal("", Enabled(5));
            var settings = Vm<AnimalService>().Settings;
            // With no sort codes in the shared AnimalService settings, Sort is disabled, so status
            // 0 starts at Insemination.
            settings.SortCodes.Clear();
            Assert.StartsWith("Insemination,", Enabled(0));
            // Switching the farm to goats and rebuilding the menu through InitEventsList removes
            // BCS from Actions altogether.
            settings.SystemAnimalType = AnimalType.Goat;
            type.GetMethod("InitEventsList", Hidden).Invoke(vm, null);
            Assert.DoesNotContain(ActionType.BCS, ((IEnumerable<ActionMenuItem>)type.GetProperty("Actions").GetValue(vm)).Select(a => a.Action));
        }

        [Fact]
        public void SaveActionAsync_failure_stays_until_a_tap_or_four_seconds_and_any_success_counts()
        {
            SignIn();
            var vm = Vm<BcsActionPageViewModel>();
            vm.Action = Of(4003, ActionType.BCS);
            // Runs SaveActionAsync on the main thread and waits at most Patience. Run(null) passes
            // a null list, because of actions?.ToList().
            void Run(params BaseAction[] actions) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => vm.SaveActionAsync(actions?.ToList())).Wait(Patience);
            Run(null);
            Assert.False(vm.IsSuccess || vm.HasError);
            // A bare BaseAction is not saved, which sets HasError.
            Run(new BaseAction { AnimalId = 4003 });
            Assert.True(vm.HasError);
            // The error is still shown after 3 seconds and cleared after 4 seconds in all.
            Phone.Send("wait 3");
            Assert.True(vm.HasError);
            Phone.Send("wait 1");
            Assert.False(vm.HasError);
            Run(new BaseAction { AnimalId = 4003 });
            // FailureActionSaveCommand clears the error at once, without the 4-second wait.
            vm.FailureActionSaveCommand.Execute(null);
            Assert.False(vm.HasError);
            // One failing and one saved action together count as success. A later run where every
            // action fails sets HasError and clears IsSuccess.
            Run(new BaseAction { AnimalId = 4003 }, new BcsAction { AnimalId = 4003, Bcs = 2.75 });
            Assert.True(vm.IsSuccess && !vm.HasError);
            Assert.Contains("\"bcs\":2.75", Server("4003"));
            Run(new BaseAction { AnimalId = 4003 });
            Assert.True(vm.HasError && !vm.IsSuccess);
        }

        [Fact]
        public void Pd_date_derivation_bcs_quarters_and_no_postpone_for_goats_or_sheep()
        {
            SignIn();
            // Builds a PD check for 1010 and navigates with daysAfterInsemination, which may be
            // null. It then picks a check date checkDaysAgo before today and runs
            // DateSelectedCommand.
            PDCheckActionPageViewModel Pd(int? daysAfterInsemination, int checkDaysAgo)
            {
                var pd = Vm<PDCheckActionPageViewModel>();
                pd.Action = Of(1010, ActionType.PdCheck);
                var parameters = new NavigationParameters();
                parameters.Add("daysAfterInsemination", daysAfterInsemination);
                pd.OnNavigatedTo(parameters);
                pd.SelectedDate = DateTime.Today.AddDays(-checkDaysAgo);
                pd.DateSelectedCommand.Execute(null);
                return pd;
            }
            var today = DateTime.Today;
            var pd = Pd(60, 10);
            // Pd(60, 10): the insemination date is today−60, and DaysPregnant is 60−10 = 50, the
            // days from insemination to the check date.
            Assert.Equal((today.AddDays(-60), "50"), (pd.InseminationDate, pd.DaysPregnant.Value));
            pd.DaysPregnant.Value = "30";
            // Typing 30 moves the insemination date back from the check date: today−10−30 =
            // today−40. A non-number such as "x" gives no date.
            Assert.Equal(today.AddDays(-40), pd.InseminationDate);
            pd.DaysPregnant.Value = "x";
            Assert.Null(pd.InseminationDate);
            Assert.Equal("40", Pd(null, 0).DaysPregnant.Value);
            pd = Pd(5, 10);
            // With 5 days after insemination, insemination would fall after a check made 10 days
            // ago. The value instead becomes 40, as in Pd(null, 0), so the date is today−10−40 =
            // today−50.
            Assert.Equal((today.AddDays(-50), "40"), (pd.InseminationDate, pd.DaysPregnant.Value));

            var bcs = Vm<BcsActionPageViewModel>();
            // Values snap to quarters, with ties going to the even quarter count. For example,
            // 3.3×4 = 13.2 → 13 → 3.25; 3.125×4 = 12.5 → 12 → 3.0; 3.375×4 = 13.5 → 14 → 3.5;
            // 4.9×4 = 19.6 → 20 → 5.0.
            foreach (var (typed, snapped) in new[] { (3.3, 3.25), (3.125, 3.0), (3.375, 3.5), (4.9, 5.0) })
            {
                bcs.SelectedBcs = typed;
                Assert.Equal(snapped, bcs.SelectedBcs);
            }

            var insemination = Vm<InseminationActionPageViewModel>();
            foreach (var farm in new[] { AnimalType.Cow, AnimalType.Goat, AnimalType.Sheep })
            {
                insemination.SystemAnimalType = farm;
                insemination.Init();
                // The Postpone button is built only when the farm's animal type is Cow.
                Assert.Equal(farm == AnimalType.Cow, insemination.ActionItems.Cast<InseminationButtonActionItem>().Any(i => i.Action == InseminationType.Postpone));
            }
        }

        [Fact]
        public void Tag_assignment_sends_a_new_the_current_or_a_removed_tag()
        {
            SignIn();
            // Builds a tag-assign page for 4003 with the given current tags and applies the edits
            // to the active and passive tag view models. It validates, saves and waits up to
            // Patience for IsSuccess, then returns the server's JSON for 4003.
            string Assign(int activeTag, string passive, Action<TagViewModel> active, Action<TagViewModel> passiveTag)
            {
                var vm = Vm<TagAssignActionPageViewModel>();
                vm.Action = Of(4003, ActionType.TagAssign, activeTag, passive);
                vm.OnNavigatedTo(new NavigationParameters());
                active(vm.ValderoTagVM);
                passiveTag(vm.PassiveTagVM);
                vm.ValderoTagVM.ValidateCommand.Execute(null);
                vm.SaveTagAssignCommand.Execute(null);
                Assert.True(SpinWait.SpinUntil(() => vm.IsSuccess, Patience));
                return Server("4003");
            }
            // Leaves a tag view model untouched, so that tag is sent as it currently is.
            void Keep(TagViewModel tag) { }
            Assert.Contains("\"activeTag\":20403,\"passiveTag1\":\"982000746504003\"", Assign(0, "982000746504003", tag => tag.NewTag.Value = "20403", Keep));
            // The passive tag is typed with spaces and saved as the bare 15 digits. The unchanged
            // active tag 20403 is sent as it was.
            Assert.Contains("\"activeTag\":20403,\"passiveTag1\":\"982000746504999\"", Assign(20403, "982000746504003", Keep, tag => tag.NewTag.Value = "98200 0746 5049 99"));
            // Removing both tags sends activeTag 0 and a null passiveTag1.
            Assert.Contains("\"activeTag\":0,\"passiveTag1\":null", Assign(20403, "982000746504999", tag => tag.RemoveCurrentTag = true, tag => tag.RemoveCurrentTag = true));
        }
    }
}
