// Stand-in for the farm server: the farm kept in memory (farm.json seed, herd state, computed lists, token and event rules).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FarmServer;

public class FarmFile
{
    public int FarmCode { get; set; }
    public string Name { get; set; } = "";
    public string TokenSecret { get; set; } = "";
    public int TokenHours { get; set; } = 24;
    public int SystemAnimalType { get; set; }
    public int CalfGroup { get; set; } = 1;
    public int GestationDays { get; set; } = 283;
    public List<FarmUser> Users { get; set; } = [];
    public List<Bull> Bulls { get; set; } = [];
    public List<SystemCode> Codes { get; set; } = [];
    public List<SortCode> SortCodes { get; set; } = [];
    public VetData Vet { get; set; } = new();
    public List<VetVisit> VetVisits { get; set; } = [];
    public List<AnimalSeed> Animals { get; set; } = [];
}

public class FarmUser { public int Id { get; set; } public string? UserName { get; set; } public string? Password { get; set; } public string DisplayName { get; set; } = ""; public List<string> Roles { get; set; } = []; }
public class Bull { public string AnimalId { get; set; } = ""; public int AnimalIdAsInt { get; set; } public string Name { get; set; } = ""; }
public class SystemCode { public int Id { get; set; } public string Name { get; set; } = ""; public string Description { get; set; } = ""; }
public class SortCode { public int CodeId { get; set; } public string CodeName { get; set; } = ""; public string SortDescription { get; set; } = ""; }
public class VetItem { public int Id { get; set; } public string Name { get; set; } = ""; public int? IllnessType { get; set; } }
public class VetData { public List<VetItem> Diagnoses { get; set; } = []; public List<VetItem> Treatments { get; set; } = []; public List<VetItem> Drugs { get; set; } = []; }
public class VetVisit { public int Id { get; set; } public string Name { get; set; } = ""; public List<VisitEntry> Animals { get; set; } = []; }
public class VisitEntry { public int AnimalIdAsInt { get; set; } public string Reason { get; set; } = ""; }
public class IllnessSeed { public int Type { get; set; } public string Name { get; set; } = ""; public double SinceDaysAgo { get; set; } }

// Times in the seed are offsets from the moment the server loads the file, so the herd stays current.
public class AnimalSeed
{
    public string AnimalId { get; set; } = "";
    public int AnimalIdAsInt { get; set; }
    public int AnimalStatus { get; set; }
    public int GroupNumber { get; set; }
    public int ActiveTag { get; set; }
    public string? PassiveTag1 { get; set; }
    public string? PassiveTag2 { get; set; }
    public int LactationNumber { get; set; }
    public double? CalvedDaysAgo { get; set; }
    public double? BirthDaysAgo { get; set; }
    public double? Yield { get; set; }
    public double? AverageYield { get; set; }
    public int Inseminations { get; set; }
    public double? InseminatedDaysAgo { get; set; }
    public double? PregnantDaysAgo { get; set; }
    public int GynecologicalStatus { get; set; }
    public double? DryDaysAgo { get; set; }
    public double? HeatStartHoursAgo { get; set; }
    public double? CalvingDetectedHoursAgo { get; set; }
    public double? ProlongedCalvingHoursAgo { get; set; }
    public bool NotForInsemination { get; set; }
    public List<string> Codes { get; set; } = [];
    public List<IllnessSeed> Illnesses { get; set; } = [];
    public int? SortCodeId { get; set; }
    public string? SortReason { get; set; }
}

public record Illness(int Type, string Name, DateTime Since);

public class Cow
{
    public string AnimalId = "";
    public int Id, Status, Group, ActiveTag, Lactation, Inseminations, Gyn;
    public string? Passive1, Passive2, SortCode, SortReason;
    public DateTime? Calved, Born, Inseminated, Conceived, Dried, HeatStart, CalvingDetected, ProlongDetected, SkipHeatsUntil;
    public double? Yield, AverageYield, Bcs;
    public bool NotForInsemination;
    public List<string> Codes = [];
    public List<Illness> Illnesses = [];
    public List<string> History = [];
}

public record LoginIn(string? Username, string? Password, int ApplicationId);
public record PasswordIn(string? UserName);
public class OffspringIn { public int? OffaspringId { get; set; } public string? RegistrationNumber { get; set; } public int Destiny { get; set; } public int? Group { get; set; } public int? Herd { get; set; } public int State { get; set; } public int Gender { get; set; } }

// One body type for every posted event: each event reads the members its action sends.
public class Ev
{
    public int AnimalId { get; set; }
    public DateTime CurrentDate { get; set; }
    public TimeSpan Time { get; set; }
    public int ResponsiblePersonId { get; set; }
    public double Bcs { get; set; }
    public int NewGroup { get; set; }
    public bool RemoveTag { get; set; }
    public int? ActiveTag { get; set; }
    public string? PassiveTag1 { get; set; }
    public string? PassiveTag2 { get; set; }
    public int Diagnosis { get; set; }
    public int Treatment { get; set; }
    public int Drug { get; set; }
    public int? BullId { get; set; }
    public int DaysPregnant { get; set; }
    public DateTime? InseminationDate { get; set; }
    public int Manner { get; set; }
    public List<OffspringIn>? Offsprings { get; set; }
    public SortCode? AppSortCode { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    // The code-assign action names its code id property in its own way; any top-level "...CodeId" is taken.
    public int CodeId => Extra?.FirstOrDefault(x => x.Key.EndsWith("codeid", StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.Number } v ? v.GetInt32() : 0;
}

public class Farm
{
    public const int Milk = 0, Dry = 1, Heifer = 2, YoungHeifer = 3, NoInsemHeifer = 4;
    public const int PositivePD = 1, Female = 2, DestinyNormal = 3;
    public const int RemoveActiveTagCode = -1;
    public const string RemovePassiveTagCode = "-1", FollowUpVisit = "Follow-up";
    public static readonly string[] StatusNames = ["Milk", "Dry", "Heifer", "HeiferLessThan150Days", "HeiferNotInsemination"];
    public static readonly HashSet<string> EventKinds = ["bcs", "changegroup", "dry", "sort", "tag", "vet", "code", "insemination", "rejection", "rejectionnextcycle", "notforinsemination", "pdplus", "pdminus", "pdunclear", "calving"];
    static readonly int[] Breedable = [Milk, Heifer, YoungHeifer, NoInsemHeifer];

    public readonly FarmFile Data;
    public readonly List<Cow> Herd;
    public readonly object Gate = new();

    public Farm(FarmFile data, DateTime now)
    {
        Data = data;
        Herd = data.Animals.Select(s => new Cow
        {
            AnimalId = s.AnimalId, Id = s.AnimalIdAsInt, Status = s.AnimalStatus, Group = s.GroupNumber, ActiveTag = s.ActiveTag,
            Passive1 = s.PassiveTag1, Passive2 = s.PassiveTag2, Lactation = s.LactationNumber, Inseminations = s.Inseminations,
            Gyn = s.GynecologicalStatus, Yield = s.Yield, AverageYield = s.AverageYield, NotForInsemination = s.NotForInsemination,
            Calved = Ago(now, s.CalvedDaysAgo, 24), Born = Ago(now, s.BirthDaysAgo, 24), Inseminated = Ago(now, s.InseminatedDaysAgo, 24),
            Conceived = Ago(now, s.PregnantDaysAgo, 24), Dried = Ago(now, s.DryDaysAgo, 24), HeatStart = Ago(now, s.HeatStartHoursAgo, 1),
            CalvingDetected = Ago(now, s.CalvingDetectedHoursAgo, 1), ProlongDetected = Ago(now, s.ProlongedCalvingHoursAgo, 1),
            Codes = [.. s.Codes], Illnesses = s.Illnesses.Select(i => new Illness(i.Type, i.Name, now.AddDays(-i.SinceDaysAgo))).ToList(),
            SortCode = data.SortCodes.FirstOrDefault(c => c.CodeId == s.SortCodeId)?.CodeName, SortReason = s.SortReason,
        }).ToList();
    }

    static DateTime? Ago(DateTime now, double? amount, double hours) => amount is { } a ? now.AddHours(-a * hours) : null;
    static int? DaysSince(DateTime? t, DateTime now) => t is { } v ? (now.Date - v.Date).Days : null;
    public static bool InHerd(Cow c) => c.Status is >= Milk and <= NoInsemHeifer;
    public Cow? Find(int id) => Herd.FirstOrDefault(c => c.Id == id);
    public T Read<T>(Func<DateTime, T> read) { lock (Gate) return read(DateTime.Now); }

    public FarmUser? FindUser(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : Data.Users.FirstOrDefault(u => u.Password != null && string.Equals(u.UserName, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public FarmUser? SignIn(string? name, string? password) => FindUser(name) is { } u && u.Password == password ? u : null;

    // Token: "SharedAccessSignature sr=<farm>&sig=<hmac>&se=<unix expiry>&skn=<user>", checked without server state.
    public string IssueToken(FarmUser user)
    {
        var se = DateTimeOffset.UtcNow.AddHours(Data.TokenHours).ToUnixTimeSeconds().ToString();
        var skn = Uri.EscapeDataString(user.UserName!);
        return $"SharedAccessSignature sr={Data.FarmCode}&sig={Sign(Data.FarmCode.ToString(), se, skn)}&se={se}&skn={skn}";
    }

    string Sign(string sr, string se, string skn) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Data.TokenSecret), Encoding.UTF8.GetBytes($"{sr}\n{se}\n{skn}"))).ToLowerInvariant();

    public bool CheckToken(string? header)
    {
        const string scheme = "SharedAccessSignature ";
        if (header == null || !header.StartsWith(scheme, StringComparison.Ordinal))
            return false;
        var p = new Dictionary<string, string>();
        foreach (var pair in header[scheme.Length..].Trim().Split('&'))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2)
                p[kv[0]] = kv[1];
        }
        if (!p.TryGetValue("sr", out var sr) || !p.TryGetValue("se", out var se) || !p.TryGetValue("skn", out var skn) || !p.TryGetValue("sig", out var sig))
            return false;
        if (sr != Data.FarmCode.ToString() || !long.TryParse(se, out var expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return false;
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(Sign(sr, se, skn))))
            return false;
        return FindUser(Uri.UnescapeDataString(skn)) != null;
    }

    public static Dictionary<string, object?> Row(Cow c) => new()
    {
        ["animalId"] = c.AnimalId, ["animalIdAsInt"] = c.Id, ["animalStatus"] = c.Status, ["groupNumber"] = c.Group,
        ["activeTag"] = c.ActiveTag, ["passiveTag1"] = c.Passive1, ["passiveTag2"] = c.Passive2,
    };

    public static bool ForInsemination(Cow c, DateTime now) =>
        c.Status is Milk or Heifer && !c.NotForInsemination && c.Gyn != PositivePD
        && c.HeatStart is { } heat && heat <= now && now - heat < TimeSpan.FromHours(48)
        && (c.Inseminated == null || c.Inseminated < heat) && (c.SkipHeatsUntil == null || c.SkipHeatsUntil < heat);

    public Dictionary<string, object?> Info(Cow c, DateTime now)
    {
        var r = Row(c);
        bool milking = c.Status == Milk, pregnant = c.Gyn == PositivePD && c.Conceived != null;
        r["lactationNumber"] = c.Lactation;
        r["daysInMilk"] = milking ? DaysSince(c.Calved, now) : null;
        r["yield"] = milking ? c.Yield : null;
        r["averageYield"] = milking ? c.AverageYield : null;
        r["daysInPregnant"] = pregnant ? DaysSince(c.Conceived, now) : null;
        r["daysAfterInsemination"] = pregnant ? null : DaysSince(c.Inseminated, now);
        r["dryDays"] = c.Status == Dry ? DaysSince(c.Dried, now) : null;
        r["excpectedCalvingDate"] = pregnant ? c.Conceived!.Value.Date.AddDays(Data.GestationDays) : null;
        r["ageInMonths"] = c.Born is { } b ? (now.Year - b.Year) * 12 + now.Month - b.Month - (now.Day < b.Day ? 1 : 0) : null;
        r["numberOfInseminations"] = c.Inseminations > 0 ? c.Inseminations : null;
        r["codes"] = c.Codes;
        r["gynecologicalStatusCode"] = c.Gyn;
        r["calvingDetectionTime"] = c.CalvingDetected;
        r["prolongCalvingDetectionTime"] = c.ProlongDetected;
        r["fertility"] = Fertility(c, now);
        r["isForInsemination"] = ForInsemination(c, now);
        r["suspectedIllnesses"] = c.Illnesses.Select(i => new { type = i.Type, name = i.Name, totalDays = Math.Max(1, DaysSince(i.Since, now) ?? 1) }).ToList();
        r["bcs"] = c.Bcs;
        return r;
    }

    // Activity readings hour by hour around the heat: a base level with a daily rhythm and a peak some hours after the start.
    static object Fertility(Cow c, DateTime now)
    {
        if (c.HeatStart is not { } heat)
            return new { heatIndicators = Array.Empty<object>() };
        var points = new List<object>();
        var first = heat.AddHours(-24);
        for (var t = new DateTime(first.Year, first.Month, first.Day, first.Hour, 0, 0, first.Kind); t <= now && t <= heat.AddHours(24); t = t.AddHours(1))
        {
            var x = (t - heat).TotalHours - 6;
            points.Add(new { timeStamp = t, value = Math.Round(18 + 6 * Math.Sin(t.Hour * Math.PI / 12) + 75 * Math.Exp(-x * x / 40), 1) });
        }
        return new { heatStartTime = heat, window = new { startTime = heat.AddHours(12), endTime = heat.AddHours(18) }, heatIndicators = points };
    }

    public List<Dictionary<string, object?>> InseminationList(DateTime now) => Herd.Where(c => ForInsemination(c, now)).Select(c =>
    {
        var r = Row(c);
        r["daysAfterHeat"] = (int)(now - c.HeatStart!.Value).TotalDays;
        r["inseminationNumber"] = c.Inseminations + 1;
        r["daysSinceLastInsemination"] = DaysSince(c.Inseminated, now);
        return r;
    }).ToList();

    public List<Dictionary<string, object?>> SickList() => Herd.Where(c => InHerd(c) && c.Illnesses.Count > 0).Select(c =>
    {
        var r = Row(c);
        r["suspectedIllnesses"] = c.Illnesses.Select(i => i.Type).Distinct().ToList();
        return r;
    }).ToList();

    public List<Dictionary<string, object?>> SortedList() => Herd.Where(c => InHerd(c) && c.SortCode != null).Select(c =>
    {
        var r = Row(c);
        r["sortCode"] = c.SortCode;
        r["reason"] = c.SortReason;
        return r;
    }).ToList();

    public List<object> VetVisits() => Data.VetVisits.Select(v => (object)new
    {
        id = v.Id, name = v.Name,
        animals = v.Animals.Select(e => (Cow: Find(e.AnimalIdAsInt), e.Reason)).Where(x => x.Cow != null).Select(x =>
        {
            var r = Row(x.Cow!);
            r["reason"] = x.Reason;
            return r;
        }).ToList(),
    }).ToList();

    // Applies one posted event to the animal; answers an HTTP status and, when refused, why.
    public (int Status, string? Error) Apply(string kind, Cow c, Ev e, DateTime now)
    {
        if (!InHerd(c))
            return (409, $"animal {c.AnimalId} is not in the active herd");
        var when = e.CurrentDate.Year < 2000 ? now : e.CurrentDate.Date + e.Time;
        var note = "";
        switch (kind)
        {
            case "bcs":
                if (e.Bcs < 1 || e.Bcs > 5 || e.Bcs * 4 % 1 != 0)
                    return (400, "bcs must be 1 to 5 in quarter steps");
                c.Bcs = e.Bcs;
                note = $"bcs {e.Bcs}";
                break;
            case "changegroup":
                if (e.NewGroup <= 0)
                    return (400, "newGroup is required");
                note = $"group {c.Group} -> {e.NewGroup}";
                c.Group = e.NewGroup;
                break;
            case "dry":
                if (c.Status != Milk)
                    return (409, "only milking cows can be dried off");
                if (e.NewGroup < 0)
                    return (400, "invalid newGroup");
                c.Status = Dry;
                c.Dried = when;
                c.Yield = c.AverageYield = null;
                c.Group = e.NewGroup > 0 ? e.NewGroup : c.Group;
                c.ActiveTag = e.RemoveTag ? 0 : c.ActiveTag;
                note = $"group {c.Group}, removeTag {e.RemoveTag}";
                break;
            case "sort":
                var sort = Data.SortCodes.FirstOrDefault(s => s.CodeId == e.AppSortCode?.CodeId);
                if (sort == null)
                    return (400, "unknown sort code");
                c.SortCode = sort.CodeName;
                c.SortReason = sort.SortDescription;
                note = sort.CodeName;
                break;
            case "tag":
                if (e.ActiveTag is <= 0 and not RemoveActiveTagCode)
                    return (400, $"invalid active tag {e.ActiveTag}");
                if (e.ActiveTag == RemoveActiveTagCode)
                    c.ActiveTag = 0;
                else if (e.ActiveTag is { } tag)
                {
                    foreach (var other in Herd.Where(o => o.ActiveTag == tag && o != c))
                        other.ActiveTag = 0;
                    c.ActiveTag = tag;
                }
                c.Passive1 = Passive(c.Passive1, e.PassiveTag1);
                c.Passive2 = Passive(c.Passive2, e.PassiveTag2);
                note = $"active {c.ActiveTag}, passive {c.Passive1}/{c.Passive2}";
                break;
            case "code":
                var code = Data.Codes.FirstOrDefault(x => x.Id == e.CodeId);
                if (code == null)
                    return (400, $"unknown code {e.CodeId}");
                if (!c.Codes.Contains(code.Name))
                    c.Codes.Add(code.Name);
                note = code.Name;
                break;
            case "insemination":
            case "rejection":
            case "rejectionnextcycle":
            case "notforinsemination":
                if (!Breedable.Contains(c.Status))
                    return (409, "insemination events need a milking cow or a heifer");
                if (kind == "insemination")
                {
                    if (e.BullId is > 0 && Data.Bulls.All(b => b.AnimalIdAsInt != e.BullId))
                        return (400, $"unknown bull {e.BullId}");
                    c.Inseminated = when;
                    c.Inseminations++;
                    c.Gyn = 0;
                    c.Conceived = null;
                    note = $"bull {e.BullId}, breeder {e.ResponsiblePersonId}, number {c.Inseminations}";
                }
                else if (kind == "notforinsemination")
                {
                    c.NotForInsemination = true;
                    c.Status = c.Status == Heifer ? NoInsemHeifer : c.Status;
                }
                else
                    c.SkipHeatsUntil = kind == "rejection" ? now : now.AddDays(21);
                break;
            case "pdplus":
            case "pdminus":
            case "pdunclear":
                if (!Breedable.Contains(c.Status))
                    return (409, "pregnancy checks need a milking cow or a heifer");
                if (kind == "pdplus")
                {
                    var conceived = e.InseminationDate is { Year: > 2000 } d ? d : when.AddDays(-e.DaysPregnant);
                    if (conceived > now || (now - conceived).TotalDays > Data.GestationDays + 30)
                        return (400, "daysPregnant or inseminationDate out of range");
                    c.Gyn = PositivePD;
                    c.Conceived = conceived;
                    c.Inseminated ??= conceived;
                    note = $"pregnant since {conceived:d}";
                }
                else if (kind == "pdminus")
                {
                    c.Gyn = 0;
                    c.Conceived = null;
                }
                note += $" vet {e.ResponsiblePersonId}";
                break;
            case "calving":
                if (c.Status is not (Dry or Heifer or YoungHeifer or NoInsemHeifer))
                    return (409, "calving needs a dry cow or a heifer");
                var offspring = e.Offsprings ?? [];
                if (offspring.Count > 2)
                    return (400, "at most two offspring");
                if (offspring.FirstOrDefault(o => o.OffaspringId is > 0 && Find(o.OffaspringId.Value) != null) is { } taken)
                    return (409, $"animal {taken.OffaspringId} already exists");
                c.Status = Milk;
                c.Lactation++;
                c.Calved = when;
                c.Gyn = c.Inseminations = 0;
                c.Conceived = c.Dried = c.Inseminated = c.CalvingDetected = c.ProlongDetected = c.HeatStart = c.SkipHeatsUntil = null;
                c.Yield = c.AverageYield = null;
                c.NotForInsemination = false;
                c.Group = e.NewGroup > 0 ? e.NewGroup : c.Group;
                note = $"manner {e.Manner}, lactation {c.Lactation}";
                foreach (var o in offspring.Where(o => o.Destiny == DestinyNormal && o.Gender == Female))
                {
                    var id = o.OffaspringId is > 0 ? o.OffaspringId.Value : Herd.Max(x => x.Id) + 1;
                    Herd.Add(new Cow
                    {
                        AnimalId = id.ToString(), Id = id, Status = YoungHeifer, Group = o.Group is > 0 ? o.Group.Value : Data.CalfGroup, Born = when,
                        Passive1 = string.IsNullOrWhiteSpace(o.RegistrationNumber) ? null : o.RegistrationNumber.Trim(), History = { $"{when:s} born to {c.AnimalId}" },
                    });
                    note += $", calf {id}";
                }
                break;
            case "vet":
                var diagnosis = Data.Vet.Diagnoses.FirstOrDefault(x => x.Id == e.Diagnosis);
                if (diagnosis == null)
                    return (400, $"unknown diagnosis {e.Diagnosis}");
                if ((e.Treatment != 0 && Data.Vet.Treatments.All(x => x.Id != e.Treatment)) || (e.Drug != 0 && Data.Vet.Drugs.All(x => x.Id != e.Drug)))
                    return (400, "unknown treatment or drug");
                if (diagnosis.IllnessType is { } illness)
                    c.Illnesses.RemoveAll(i => i.Type == illness);
                var visit = Data.VetVisits.FirstOrDefault(v => v.Name == FollowUpVisit);
                if (visit == null)
                    Data.VetVisits.Add(visit = new VetVisit { Id = Data.VetVisits.Select(v => v.Id).DefaultIfEmpty().Max() + 1, Name = FollowUpVisit });
                visit.Animals.RemoveAll(a => a.AnimalIdAsInt == c.Id);
                visit.Animals.Add(new VisitEntry { AnimalIdAsInt = c.Id, Reason = diagnosis.Name });
                note = $"{diagnosis.Name}, treatment {e.Treatment}, drug {e.Drug}, vet {e.ResponsiblePersonId}";
                break;
            default:
                return (404, $"unknown event {kind}");
        }
        c.History.Add($"{when:s} {kind} {note}".TrimEnd());
        return (200, null);
    }

    static string? Passive(string? current, string? sent) =>
        string.IsNullOrEmpty(sent) ? current : sent == RemovePassiveTagCode ? null : sent.Replace(" ", string.Empty);
}
