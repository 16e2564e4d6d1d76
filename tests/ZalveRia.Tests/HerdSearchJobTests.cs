/*
 * Exercises the Search tab of the in-process phone: typed search and its recent list, reader input
 * from collar reads and keyed digits, what the animal card shows for different animals, the
 * not-found and no-connection paths, and My List. The no-connection test routes the app through a
 * Relay it can stop and restart. The My List test edits the stored cache file and restarts the
 * phone to check what survives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;
using ZalveRia.ViewModels;

namespace ZalveRia.Tests
{
    public class HerdSearchJobTests : PhoneJobs
    {
        /// <summary>
        /// Types a number, taps Search, then waits for the card titled with that number and for its
        /// Actions button, so the card has finished loading. The "(" after the number stops 1001
        /// from also matching a longer number.
        /// </summary>
        private string Open(string number)
        {
            Phone.Send($"type SearchEntry {number}");
            Phone.Send("tap Search");
            Phone.WaitFor($"AnimalPage: {number}(", Patience);
            return Phone.WaitFor("(Actions)", Patience);
        }

        private static void AssertShows(string screen, params string[] lines)
        {
            foreach (var line in lines)
            {
                Assert.Contains(line, screen);
            }
        }

        [Fact]
        public void Search_lists_numbers_and_tag_ends_opens_a_single_result_and_keeps_recent_until_cleared()
        {
            SignIn();

            // "10" matches number prefixes such as 1001, 1008 and 1015 but not 3001. With several
            // results, tapping Search stays on MainPage instead of opening a card.
            var numbers = Phone.Send("type SearchEntry 10");
            AssertShows(numbers, ". 1001 |", ". 1008 |", ". 1015 |");
            Assert.DoesNotContain("3001", numbers);
            Assert.Contains("== MainPage", Phone.Send("tap Search"));
            // A seven-digit tag end gives exactly one row.
            var tagEnd = Phone.Send("type SearchEntry 6011001");
            Assert.Contains("1. 1001 |", tagEnd);
            Assert.DoesNotContain("2. ", tagEnd);
            Open("1001");
            Phone.Send("back");
            Open("1011");
            var recent = Phone.Send("back");
            // After returning from a card the search entry is empty, and the recent list shows the
            // last opened animal first.
            AssertShows(recent, "[SearchEntry: ]", "Recently opened", "1. 1011 |", "2. 1001 |");

            var cleared = Phone.Send("tap Clear recent");
            Assert.DoesNotContain("Recently opened", cleared);
            Assert.Contains("(empty)", cleared);
        }

        [Fact]
        public void Reader_input_opens_cards_from_collar_tags_and_wand_digits_on_the_search_tab_only()
        {
            SignIn();

            // A collar read whose payload has a different prefix is ignored. The same number with
            // the expected prefix opens the card for 1002.
            Assert.Contains("== MainPage", Phone.Send("nfc Other_V1_ValderoCollar_20002"));
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20002");
            Phone.WaitFor("AnimalPage: 1002(1)", Patience);
            Phone.Send("back");
            // Keying "1003" alone leaves the entry empty, "10031" fills the entry, and the longer
            // key run opens the card for 1003.
            Assert.Contains("[SearchEntry: ]", Phone.Send("keys 1003"));
            Phone.Send("keys 10031");
            Phone.WaitFor("[SearchEntry: 10031]", Patience);
            Phone.Send("keys 830161003");
            Phone.WaitFor("AnimalPage: 1003(1)", Patience);

            Phone.Send("back");
            Phone.Send("tab Lists");
            // On the Lists tab, neither reader input opens a card and the Lists tab stays
            // selected.
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20001");
            var lists = Phone.Send("keys 526011001");
            Assert.Contains("*Lists*", lists);
            Assert.DoesNotContain("AnimalPage", lists);
        }

        [Fact]
        public void Search_routes_by_input_method_and_length_and_nfc_skips_the_current_text_and_busy_state()
        {
            SignIn();

            // Typed text is not read as a collar number: "20002" finds nothing, six digits find
            // nothing, and seven digits match a tag end.
            Assert.Contains("(empty)", Phone.Send("type SearchEntry 20002"));
            Assert.Contains("(empty)", Phone.Send("type SearchEntry 590100"));
            Assert.Contains("1. 1002 |", Phone.Send("type SearchEntry 5901002"));
            Assert.Contains("[SearchEntry: 20002]", Phone.Send("keys 20002"));
            // With the entry already holding 20002, reading that same collar opens nothing.
            Assert.DoesNotContain("AnimalPage", Phone.Send("nfc Evnotor_V1_ValderoCollar_20002"));

            // Reaches into the search tab's view model so the test can set IsBusy directly.
            var tabs = (TabbedPage)((NavigationPage)Application.Current.MainPage).CurrentPage;
            var search = (MainSearchPageViewModel)tabs.Children[0].BindingContext;
            Phone.Send("type SearchEntry 1");
            search.IsBusy = true;
            // While IsBusy is set, a collar read is ignored even though the entry now holds
            // different text. Once IsBusy is cleared, the same read opens the card.
            Assert.DoesNotContain("AnimalPage", Phone.Send("nfc Evnotor_V1_ValderoCollar_20002"));
            search.IsBusy = false;
            Phone.Send("nfc Evnotor_V1_ValderoCollar_20002");
            Phone.WaitFor("AnimalPage: 1002(1)", Patience);
        }

        [Fact]
        public void Animal_card_shows_boxes_codes_calving_fertility_and_illnesses_by_status()
        {
            SignIn();

            var milking = Open("1001");
            AssertShows(milking, " DIM", "2nd lactation", "44.6 daily", "36.2 average", "Trend: up", "since insemination", "Codes:", "HOOF", "Fertility");
            // The card prints exactly one line starting with "chart: " and exactly one starting
            // with "Heat start: ". Single throws if either is missing or repeated.
            var chart = milking.Split('\n').Single(l => l.StartsWith("chart: "));
            var onTheHour = milking.Split('\n').Single(l => l.StartsWith("Heat start: ")).TrimEnd().EndsWith(":00");
            // The chart carries a separate "Heat started" marker exactly when the heat start time
            // is not on the hour. It always carries at least one label ending in ":00".
            Assert.Equal(!onTheHour, chart.Contains("| Heat started |"));
            Assert.Contains(":00 |", chart);
            Phone.Send("back");
            // 1011 is a dry cow with a calving alert. 3002 is a heifer, shown in months and with
            // no calving alert. 1002 shows a downward trend and its suspected illness.
            AssertShows(Open("1011"), " dry days", "3rd lactation", "pregnant", "Calving due", "No codes", "Calving alert");
            Phone.Send("back");
            var heifer = Open("3002");
            AssertShows(heifer, " months", "1st insemination", "-- days", "pregnant", "since insemination", "No codes", "Fertility");
            Assert.DoesNotContain("Calving alert", heifer);
            Phone.Send("back");
            AssertShows(Open("1002"), "Trend: down", "Suspected illnesses", "Mastitis");
        }

        [Fact]
        public void Animal_card_not_found_goes_back_and_a_failed_load_offers_retry()
        {
            // The relay forwards to the farm server's port, and the app is pointed at the relay so
            // the connection can be cut during the test. This overrides the address set by the
            // base constructor, because it runs before SignIn.
            using var relay = new Relay(new Uri(Environment.GetEnvironmentVariable("FARM_URL") ?? "http://127.0.0.1:5080").Port);
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", $"http://127.0.0.1:{relay.Port}/");
            SignIn();
            Phone.Send("tab Lists");
            Phone.Send("tap Vet visits");
            // Waits for the list to finish loading before typing into its search bar.
            Idle();
            Phone.Send("type AnimalSearchBar 1091");
            Phone.Send("item 1");
            // 1091 appears in the vet visit list, but opening its card gives a not-found message.
            // Closing the message returns to the list.
            Phone.WaitFor("Animal 1091 was not found.", Patience);
            Phone.Send("answer Close");
            Phone.WaitFor("== <- AnimalListPage", Patience);
            Phone.Send("back");
            Phone.Send("tab Search");

            // With the relay stopped, the search shows a no-connection dialog. After the relay
            // restarts, Retry loads the card.
            relay.Stop();
            Phone.Send("type SearchEntry 1002");
            Phone.Send("tap Search");
            AssertShows(Phone.WaitFor("(Retry) (Cancel)", Patience), "No connection", "The farm server could not be reached.");
            relay.Start();
            Phone.Send("answer Retry");
            Assert.Contains("Mastitis", Phone.WaitFor("(Actions)", Patience));
        }

        [Fact]
        public void My_list_star_toggles_and_the_list_refreshes_removes_clears_and_survives_a_restart()
        {
            SignIn();
            Open("1011");
            // The star toggles: adding offers removal, and removing offers adding again.
            Assert.Contains("(Remove from My List)", Phone.Send("tap Add to My List"));
            Assert.Contains("(Add to My List)", Phone.Send("tap Remove from My List"));
            Phone.Send("tap Add to My List");
            Phone.Send("back");
            Open("1002");
            Phone.Send("tap Add to My List");
            Phone.Send("back");
            Open("3002");
            Phone.Send("tap Add to My List");
            // While the phone is off the herd moves 1011 on; the list shows the herd's group again.
            var stored = Path.Combine(DataDirectory, "cache", "MyList");
            // Rewrites 1011's stored group from 4 to 8 in the cached My List file. After the
            // restart the list still shows Group 4, so the group comes from the herd and not from
            // the cached entry.
            File.WriteAllText(stored, File.ReadAllText(stored).Replace("\"GroupNumber\":4,", "\"GroupNumber\":8,"));

            Restart();
            Phone.WaitFor("MainPage", Patience);
            Phone.Send("tab Lists");
            AssertShows(Phone.Send("tap My List"), "1. 1011 | Group 4 | Dry", "2. 1002 | Group 1 | Milk", "3. 3002 | Group 5 | Heifer");
            // Removal needs a confirmation tap, and the remaining rows are renumbered.
            Phone.Send("tap Remove 1002");
            var removed = Phone.Send("tap Confirm removal of 1002");
            Assert.DoesNotContain("1002", removed);
            Assert.Contains("2. 3002 |", removed);
            // Clear list asks first: Cancel keeps the rows and OK empties the list.
            Phone.Send("tap Clear list");
            Assert.Contains("1. 1011 |", Phone.Send("answer Cancel"));
            Phone.Send("tap Clear list");
            Assert.Contains("(empty)", Phone.Send("answer OK"));
        }
    }
}
