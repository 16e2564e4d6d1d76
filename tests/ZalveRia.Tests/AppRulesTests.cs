/*
 * Unit tests for the app's rules that run without a device. AnimalInfoModel, CalvingModel and
 * SuspectedIllnessModel turn an AnimalInfo card into box texts, alerts and illness lists.
 * AnimalService.GetAnimals searches a herd held in memory by number or tag. LocalService keeps
 * recent animals, My List and vet-action history on disk. Card and the Cow helpers build minimal
 * inputs. The local-service tests set DEVICE_DATA_DIR to a fresh temp directory before creating
 * each service, then load a second service to show that state was kept. Expected texts are built
 * from AppResources, so they follow the culture the test has set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AnimalInfo.Core.Entities;
using Prism.Events;
using Xunit;
using ZalveRia.Models;
using ZalveRia.Models.Actions;
using ZalveRia.Models.Animal;
using ZalveRia.Resources.Translations;
using ZalveRia.Services;
using Herd = ZalveRia.Models.Animal.Animal;
using Info = ZalveRia.Models.Animal.AnimalInfo;

namespace ZalveRia.Tests
{
    public class AnimalCardRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts in en-US even after the
        /// Hebrew test changes the static AppResources.Culture. The number and text expectations
        /// below depend on that culture.
        /// </summary>
        public AnimalCardRulesTests() => AppResources.Culture = new CultureInfo("en-US");

        /// <summary>
        /// SuspectedIllnesses and Fertility start non-null and empty, so a test sets only the
        /// fields it checks and can add to the illness list directly.
        /// </summary>
        private static Info Card(FenvelioAnimalStatus status) => new Info
        {
            AnimalStatus = status,
            SuspectedIllnesses = new List<AnimalIllness>(),
            Fertility = new FertilityInfo()
        };

        [Fact]
        public void Milking_cow_boxes_and_milk_trend()
        {
            var info = Card(FenvelioAnimalStatus.Milk);
            info.DaysInMilk = 120;
            info.LactationNumber = 2;
            info.Yield = 27.46;
            info.AverageYield = 20;
            info.DaysInPregnant = 40;
            info.DaysAfterInsemination = 12;

            var model = new AnimalInfoModel(info, AnimalType.Cow);

            // The DIM text has a leading space before the number, as does the dry-days text
            // further down.
            Assert.Equal($" 120 {AppResources.DIM}", model.FirstBoxMainInfo);
            // Expects the lactation label looked up by the key "Lactation" plus the lactation
            // number, here "Lactation2".
            Assert.Equal(Helpers.ResourceManagerHelper.GetString("Lactation2"), model.FirstBoxLowerInfo);
            // Guards the previous check: if the key were missing, both sides could be null and the
            // equality would still pass.
            Assert.False(string.IsNullOrEmpty(model.FirstBoxLowerInfo));
            // The yield of 27.46 is shown with one decimal as 27.5, and the average of 20 as 20.0.
            Assert.Equal($"27.5 {AppResources.Daily}", model.SecondBoxMainInfo);
            Assert.Equal($"20.0 {AppResources.Average}", model.SecondBoxLowerInfo);
            // 27.46 is above the average of 20, which gives Up. Below it (16.9) gives Down, and a
            // missing yield gives None.
            Assert.Equal(MilkTrendStatus.Up, model.MilkTrend);
            // For a milking cow the third box uses DaysAfterInsemination (12), not DaysInPregnant
            // (40).
            Assert.Equal($"12 {AppResources.Days}", model.ThirdBoxMainInfo);
            Assert.Equal(AppResources.SinceInsemenation, model.ThirdBoxLowerInfo);

            info.Yield = 16.9;
            Assert.Equal(MilkTrendStatus.Down, new AnimalInfoModel(info, AnimalType.Cow).MilkTrend);
            // A null yield and null days in milk are shown as "--" in place of the number.
            info.Yield = null;
            info.DaysInMilk = null;
            var noYield = new AnimalInfoModel(info, AnimalType.Cow);
            Assert.Equal(MilkTrendStatus.None, noYield.MilkTrend);
            Assert.Equal($"-- {AppResources.Daily}", noYield.SecondBoxMainInfo);
            Assert.Equal($"-- {AppResources.DIM}", noYield.FirstBoxMainInfo);
        }

        [Fact]
        public void Dry_cow_shows_due_date_in_culture_and_codes()
        {
            // Switches to Hebrew to check that the due date follows the culture's day-first order.
            AppResources.Culture = new CultureInfo("he-IL");
            var info = Card(FenvelioAnimalStatus.Dry);
            info.DryDays = 30;
            info.DaysInPregnant = 250;
            info.ExcpectedCalvingDate = new DateTime(2026, 3, 7);
            info.Codes = new List<string> { "7", "9" };

            var model = new AnimalInfoModel(info, AnimalType.Cow);

            // For a dry cow the first box shows dry days and the second shows days in pregnancy,
            // 250.
            Assert.Equal($" 30 {AppResources.DryDays}", model.FirstBoxMainInfo);
            Assert.Equal($"250 {AppResources.Days}", model.SecondBoxMainInfo);
            // Replacing dots with slashes lets the check pass whichever date separator the culture
            // uses. The expected text is day, month, year with no leading zeros.
            Assert.Equal("7/3/2026", model.ThirdBoxMainInfo.Replace('.', '/'));
            Assert.Equal(AppResources.DueCalving, model.ThirdBoxLowerInfo);
            Assert.True(model.HasCodes);
            // Codes are joined with a comma and no space.
            Assert.Equal("7,9", model.CodesString);
            // A card whose Codes was never set has no codes.
            Assert.False(new AnimalInfoModel(Card(FenvelioAnimalStatus.Dry), AnimalType.Cow).HasCodes);
        }

        [Fact]
        public void Heifer_shows_age_and_insemination_count()
        {
            var info = Card(FenvelioAnimalStatus.HeiferNotInsemination);
            info.AgeInMonths = 14;
            info.NumberOfInseminations = 2;

            var model = new AnimalInfoModel(info, AnimalType.Cow);

            // A heifer shows its age in months first. The lower line is the resource for the count
            // key "2" followed by the insemination label.
            Assert.Equal($"14 {AppResources.Months}", model.FirstBoxMainInfo);
            Assert.Equal($"{Helpers.ResourceManagerHelper.GetString("2")} {AppResources.Insemenation}", model.FirstBoxLowerInfo);
            // With no DaysInPregnant the second box falls back to "--", and the third box stays
            // null.
            Assert.Equal($"-- {AppResources.Days}", model.SecondBoxMainInfo);
            Assert.Null(model.ThirdBoxMainInfo);
        }

        [Fact]
        public void Calving_alert_is_due_detected_or_prolonged()
        {
            // A dry cow with a positive pregnancy diagnosis, due in two days, is inside the
            // calving alert window.
            var info = Card(FenvelioAnimalStatus.Dry);
            info.GynecologicalStatusCode = GynecologicalStatus.PositivePD;
            info.ExcpectedCalvingDate = DateTime.Now.Date.AddDays(2);

            var due = new CalvingModel(info, AnimalType.Cow);
            Assert.True(due.ShowCalving);
            Assert.Equal(CalvingStatus.Due, due.Status);
            Assert.StartsWith(AppResources.DueCalving, due.Info);

            // Setting a detection time changes the status from Due to Detected. A prolong time set
            // on top of it wins over detection.
            info.CalvingDetectionTime = DateTime.Now.AddHours(-2);
            Assert.Equal(CalvingStatus.Detected, new CalvingModel(info, AnimalType.Cow).Status);
            info.ProlongCalvingDetectionTime = DateTime.Now.AddHours(-1);
            Assert.Equal(CalvingStatus.Prolong, new CalvingModel(info, AnimalType.Cow).Status);

            // Goats get no calving alert.
            Assert.False(new CalvingModel(info, AnimalType.Goat).ShowCalving);
            // Four days ahead is outside the window even with detection times set, so the window
            // ends between two and four days out.
            info.ExcpectedCalvingDate = DateTime.Now.Date.AddDays(4);
            Assert.False(new CalvingModel(info, AnimalType.Cow).ShowCalving);
            // A milking cow gets no alert even when it is due today.
            info.AnimalStatus = FenvelioAnimalStatus.Milk;
            info.ExcpectedCalvingDate = DateTime.Now.Date;
            Assert.False(new CalvingModel(info, AnimalType.Cow).ShowCalving);
        }

        [Fact]
        public void Suspected_illnesses_keep_one_per_type_and_longest_days()
        {
            // The list holds two mastitis entries and two entries with cast numeric types.
            var model = new SuspectedIllnessModel(new List<AnimalIllness>
            {
                new AnimalIllness { Type = IllnessType.Mastitis, Name = "Mastitis", TotalDays = 2 },
                new AnimalIllness { Type = IllnessType.Mastitis, Name = "Mastitis rear", TotalDays = 5 },
                new AnimalIllness { Type = (IllnessType)17, Name = "Lame", TotalDays = 1 },
                new AnimalIllness { Type = (IllnessType)18, Name = "Fever", TotalDays = 3 }
            });

            // Days is the largest TotalDays among the four entries, 5, not their sum of 11.
            Assert.Equal(5, model.Days);
            Assert.Equal(2, model.Illnesses.Count);
            // The duplicate mastitis entries collapse to one, which keeps the first entry's name,
            // "Mastitis" rather than "Mastitis rear".
            Assert.Equal("Mastitis", model.Illnesses[0].Name);
            // The two cast types merge into a single Other entry with the generic suspected-sick
            // name, which is why the count is 2.
            Assert.Equal(UiIllnessType.Other, model.Illnesses[1].IllnessType);
            Assert.Equal(AppResources.SuspectedSick, model.Illnesses[1].Name);

            var info = Card(FenvelioAnimalStatus.Milk);
            // An anestrus entry on the card is left out of the card's suspected illness list.
            info.SuspectedIllnesses.Add(new AnimalIllness { Type = IllnessType.Anestrus, Name = "Anestrus", TotalDays = 9 });
            Assert.Empty(new AnimalInfoModel(info, AnimalType.Cow).SuspectedIllness.Illnesses);
        }
    }

    public class HerdSearchRulesTests
    {
        /// <summary>
        /// AnimalIdAsInt is taken from the digits of the ID, so "A-2102" becomes 2102. An ID with
        /// no digits would make int.Parse throw.
        /// </summary>
        private static Herd Cow(string id, int activeTag = 0, string passive = null) => new Herd
        {
            AnimalId = id,
            AnimalIdAsInt = int.Parse(new string(id.Where(char.IsDigit).ToArray())),
            ActiveTag = activeTag,
            PassiveTag1 = passive
        };

        [Fact]
        public void GetAnimals_matches_number_prefix_tag_end_and_active_tag()
        {
            // The nulls fill the service's other dependencies; only its in-memory herd is used
            // here.
            var service = new AnimalService(null, new EventAggregator(), null);
            // Forty cows, numbered 1000 to 1039.
            service.ActiveAnimals = Enumerable.Range(1000, 40).Select(i => Cow(i.ToString())).ToList();
            service.ActiveAnimals.Add(Cow("A-2102", 5512, "982000123456789"));
            service.ActiveAnimals.Add(Cow("2103", 0, "982000999456789"));

            // All forty numbers start with "10", yet only 25 come back, so results are capped at
            // 25.
            Assert.Equal(25, service.GetAnimals("10").Count);
            // "101" matches 1010 to 1019, returned from 1010 upward.
            Assert.Equal(new[] { "1010", "1011" }, service.GetAnimals("101").Take(2).Select(a => a.AnimalId));
            // "A-2102" matches "210" through its digit value. "2103" comes first although it was
            // added later and its number is larger.
            Assert.Equal(new[] { "2103", "A-2102" }, service.GetAnimals("210").Select(a => a.AnimalId));
            // Passive tags match on their ending: "123456789" ends only the first tag, while
            // "456789" ends both.
            Assert.Equal("A-2102", service.GetAnimals("123456789", TagType.Passive).Single().AnimalId);
            Assert.Equal(2, service.GetAnimals("456789", TagType.Passive).Count);
            // Active tags must match in full: "5512" finds the cow, but its prefix "551" finds
            // none.
            Assert.Equal("A-2102", service.GetAnimals("5512", TagType.Active).Single().AnimalId);
            Assert.Empty(service.GetAnimals("551", TagType.Active));
        }
    }

    /// <summary>
    /// Each test gets its own data directory, which Dispose removes; xUnit calls Dispose after
    /// every test.
    /// </summary>
    public class LocalServiceRulesTests : IDisposable
    {
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "zr-local-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Set before any service is created, so every NewLocalService in the test works against
        /// this test's directory.
        /// </summary>
        public LocalServiceRulesTests() => Environment.SetEnvironmentVariable("DEVICE_DATA_DIR", _dataDir);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DEVICE_DATA_DIR", null);
            Directory.Delete(_dataDir, true);
        }

        /// <summary>
        /// Init is awaited synchronously before use. Each call gives a fresh service that loads
        /// what earlier ones stored, which is how the tests check that state was kept.
        /// </summary>
        private static LocalService NewLocalService()
        {
            var service = new LocalService(null, new EventAggregator());
            service.Init().Wait();
            return service;
        }

        private static Herd Cow(int id) => new Herd { AnimalId = id.ToString(), AnimalIdAsInt = id };

        [Fact]
        public void Recent_animals_move_to_front_and_keep_25()
        {
            var service = NewLocalService();
            // Adding 1 to 30 with a limit of 25 leaves 30 down to 6, so 5 has already dropped out.
            for (var id = 1; id <= 30; id++)
            {
                service.UpdateToRecentViewedAnimals(Cow(id));
            }
            // Viewing 10 again moves it from the middle to the front without a duplicate. The
            // count stays 25 and the order starts 10, 30, 29.
            service.UpdateToRecentViewedAnimals(Cow(10));

            var recent = service.GetRecentSearchedAnimals();
            Assert.Equal(25, recent.Count);
            Assert.Equal(new[] { 10, 30, 29 }, recent.Take(3).Select(a => a.AnimalIdAsInt));
            Assert.DoesNotContain(recent, a => a.AnimalIdAsInt == 5);

            // Clearing must last: a freshly loaded service finds no recent animals.
            service.ClearRecentSearchedAnimals();
            Assert.Empty(NewLocalService().GetRecentSearchedAnimals());
        }

        [Fact]
        public void My_list_toggles_and_survives_a_new_service()
        {
            var service = NewLocalService();
            // Passing false adds. Adding 7 a second time keeps it in the list instead of removing
            // it.
            service.UpdateMyListAnimals(Cow(7), false);
            service.UpdateMyListAnimals(Cow(8), false);
            service.UpdateMyListAnimals(Cow(7), false);
            Assert.True(service.IsInMyList(7));

            // Passing true removes 7. UpdateMyList then replaces the stored record of 8 with its
            // changed group.
            service.UpdateMyListAnimals(Cow(7), true);
            var changed = Cow(8);
            changed.GroupNumber = 4;
            service.UpdateMyList(changed);

            // A new service loads the list from disk: only 8 remains, with group 4.
            var reloaded = NewLocalService();
            Assert.False(reloaded.IsInMyList(7));
            Assert.Equal(4, reloaded.GetMyListAnimals().Single().GroupNumber);
        }

        [Fact]
        public void Vet_history_counts_uses_in_period_and_ranks_most_used()
        {
            var service = NewLocalService();
            // Records a use of a diagnosis, then backdates the returned model's LastUseDate by the
            // given number of days.
            VetActionHistoryModel Use(int diagnosis, int daysAgo)
            {
                var model = new VetActionHistoryModel(new VetAction { Diagnosis = diagnosis, Treatment = diagnosis * 10 }, "d" + diagnosis);
                service.UpdateVetEventHistory(model);
                model.LastUseDate = DateTime.Now.AddDays(-daysAgo);
                return model;
            }

            Use(1, 20);
            // After a use dated 20 days ago, the next use of diagnosis 1 counts as 1, so the older
            // use falls outside the counting period.
            Assert.Equal(1, Use(1, 1).PeriodUsageCounter);
            Use(1, 0);
            Use(2, 3);
            Use(3, 2);
            Use(3, 2);
            Use(3, 2);
            Use(4, 10);

            // The use made today brings diagnosis 1 to 2 uses within the period.
            Assert.True(service.GetVetEventFromHistory(1, out var first));
            Assert.Equal(2, first.PeriodUsageCounter);
            // Diagnosis 3 has three uses yet ranks after 1, and 4, last used 10 days ago, is
            // absent. The expected order follows the most recent use: 0, 2 and 3 days ago.
            Assert.Equal(new[] { 1, 3, 2 }, service.GetVetCommonUsedDiagnosis().Select(m => m.VetActionHistoryModel.VetAction.Diagnosis));
        }
    }
}
