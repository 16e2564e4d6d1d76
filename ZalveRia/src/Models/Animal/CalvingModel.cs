/*
 * Decides whether a calving notice is shown for an animal and what it says. The constructor first
 * checks that the animal qualifies. Only for the system animal type Cow does it then pick a status
 * and message from the detection times. Otherwise Status stays None and Info stays null.
 */
using ZalveRia.Resources.Translations;
using System;

namespace ZalveRia.Models.Animal
{
    public class CalvingModel
    {
        private readonly AnimalType _systemAnimalType;

        public CalvingModel(AnimalInfo info, AnimalType systemAnimalType)
        {
            _systemAnimalType = systemAnimalType;
            Status = CalvingStatus.None;
            // The status check runs first and must pass, and the system animal type must also be
            // Cow.
            ShowCalving = CheckCalvingStatus(info) && systemAnimalType == AnimalType.Cow;

            if (ShowCalving)
            {
                SetCalvingStatusAndMessage(info);
            }
        }

        public bool ShowCalving { get; set; }

        public CalvingStatus Status { get; set; }

        public string Info { get; set; }

        private bool CheckCalvingStatus(AnimalInfo info)
        {
            if (info.AnimalStatus != FenvelioAnimalStatus.Dry
                && info.AnimalStatus != FenvelioAnimalStatus.Heifer
                && info.AnimalStatus != FenvelioAnimalStatus.HeiferLessThan150Days
                && info.AnimalStatus != FenvelioAnimalStatus.HeiferNotInsemination)
                return false;

            if (info.GynecologicalStatusCode != GynecologicalStatus.PositivePD)
                return false;


            // The gap is measured from today's midnight, so a due date three days ahead gives 3
            // and qualifies while four days ahead does not; any past due date also qualifies.
            return info.ExcpectedCalvingDate != null && (info.ExcpectedCalvingDate.Value - DateTime.Now.Date).TotalDays < 4;
        }

        /// <summary>
        /// A prolonged detection takes precedence over a normal one. A detection less than 24 hours
        /// old is reported with its time of day. An older normal detection, or no detection at all,
        /// falls back to Due with the expected date. An older prolonged detection leaves Status and
        /// Info unchanged, and any exception leaves them as already set.
        /// </summary>
        public void SetCalvingStatusAndMessage(AnimalInfo info)
        {
            try
            {
                if (info.ProlongCalvingDetectionTime.HasValue)
                {
                    if ((DateTime.Now - info.ProlongCalvingDetectionTime.Value).TotalHours < 24)
                    {
                        Status = CalvingStatus.Prolong;
                        // TimeOfDay prints as hours and minutes, e.g. 14:05.
                        Info = $"{AppResources.ProlongedCalving} {info.ProlongCalvingDetectionTime.Value.TimeOfDay:hh\\:mm}";
                    }
                }
                else if (info.CalvingDetectionTime.HasValue)
                {
                    if ((DateTime.Now - info.CalvingDetectionTime.Value).TotalHours < 24)
                    {
                        Status = CalvingStatus.Detected;
                        Info = $"{AppResources.CalvingDetected} {info.CalvingDetectionTime.Value.TimeOfDay:hh\\:mm}";
                    }
                    else
                    {
                        Status = CalvingStatus.Due;
                        if (info.ExcpectedCalvingDate != null)
                            Info = AppResources.DueCalving + " " +  info.ExcpectedCalvingDate.Value.ToString(AppResources.Culture.DateTimeFormat.ShortDatePattern);
                    }
                }
                else
                {
                    Status = CalvingStatus.Due;
                    if (info.ExcpectedCalvingDate != null)
                        Info = AppResources.DueCalving + " " + info.ExcpectedCalvingDate.Value.ToString(AppResources.Culture.DateTimeFormat.ShortDatePattern);
                }
            }
            catch (Exception)
            {
            }
        }
   }
}
