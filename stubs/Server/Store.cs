// Stands in for the product's backend (not available): the data of the replacement server. It starts from
// seed.json, lives in memory while the server runs and changes with the app's calls. Every answer is computed here.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace LanriVia.Server
{
    public class Group { public long Id { get; set; } public string Name { get; set; } }
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public List<long> Groups { get; set; } = new List<long>();
    }
    public class Indication { public long Code { get; set; } public string Name { get; set; } }
    public class CropTypeDef { public long Id { get; set; } public string Name { get; set; } }
    public class OrganismCodeDef
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string ScientificName { get; set; }
        public long Indication { get; set; }
        public List<long> CropTypes { get; set; } = new List<long>();
    }
    public class OrganismTypeDef
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long OrganismCode { get; set; }
        public string GsFromCode { get; set; } = "";
        public string GsToCode { get; set; } = "";
    }
    // An empty id list means "applies to all".
    public class RatingTypeDef
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public List<long> OrganismCodes { get; set; } = new List<long>();
    }
    public class EvalMethodDef
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Use { get; set; }
        public List<long> RatingTypes { get; set; } = new List<long>();
    }
    public class ClassDef
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<long> RatingTypes { get; set; } = new List<long>();
    }
    public class PhotoTypeDef
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
    public class PartRatedCodeDef
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public long PhotoType { get; set; }
    }
    public class PartRatedDef
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long PhotoType { get; set; }
        public long PartRatedCode { get; set; }
    }
    public class PredefCombDef
    {
        public long? OrganismType { get; set; }
        public long EvalMethodType { get; set; }
        public long RatingType { get; set; }
        public long PartRated { get; set; }
        public int SampleClass { get; set; }
        public long? SampleSize { get; set; }
        public long SubsamplesNumber { get; set; } = 1;
    }
    public class PredefEvalDef
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long Indication { get; set; }
        public List<PredefCombDef> Combinations { get; set; } = new List<PredefCombDef>();
    }
    public class PlotDef
    {
        public long Id { get; set; }
        public long Number { get; set; }
        public long TreatNumber { get; set; }
        public long Block { get; set; }
        public long ColumnNumber { get; set; }
    }
    public class TrialDef
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public int Year { get; set; }
        public string Use { get; set; }
        public string Indication { get; set; }
        public long OwnerGroupId { get; set; }
        public List<long> CropTypes { get; set; } = new List<long>();
        public List<PlotDef> Plots { get; set; } = new List<PlotDef>();
    }
    public class CombDef
    {
        public long Id { get; set; }
        public long EvalMethodType { get; set; }
        public long RatingType { get; set; }
        public long PartRated { get; set; }
        public string SampleClass { get; set; }
        public long SampleSize { get; set; }
        public long SubsamplesNumber { get; set; } = 1;
        public string Use { get; set; }
    }
    public class OrganismDef
    {
        public long Id { get; set; }
        public long? OrganismCode { get; set; }
        public long? OrganismType { get; set; }
        public string GsFrom { get; set; } = "";
        public string GsTo { get; set; } = "";
        public List<CombDef> Combinations { get; set; } = new List<CombDef>();
    }
    public class CropDef
    {
        public long Id { get; set; }
        public long CropType { get; set; }
        public string Variety { get; set; } = "";
        public string GsFrom { get; set; } = "";
        public string GsTo { get; set; } = "";
        public List<OrganismDef> Organisms { get; set; } = new List<OrganismDef>();
    }
    public class AssessmentDef
    {
        public long Id { get; set; }
        public long TrialId { get; set; }
        public string EvNumber { get; set; }
        public string EvDate { get; set; }
        public string Use { get; set; }
        public string User { get; set; }
        public string State { get; set; } = "OPEN";
        public string Comment { get; set; } = "";
        public List<long> PartsRated { get; set; } = new List<long>();
        public List<CropDef> Crops { get; set; } = new List<CropDef>();
    }
    // A sample sent by /edit/evaluation/ (File null) or /import/image/.
    public class SampleRec
    {
        public long Id { get; set; }
        public long AssessmentId { get; set; }
        public long PlotId { get; set; }
        public long PartRatedId { get; set; }
        public long SampleNumber { get; set; }
        public string Values { get; set; }
        public int ValueCount { get; set; }
        public string File { get; set; }
        public string OriginalName { get; set; }
        public Dictionary<string, string> Position { get; set; }
        public string Username { get; set; }
        public DateTime Received { get; set; }
    }
    // A general image or video of an assessment (/import/general_image/, /import/general_video/).
    public class MediaRec
    {
        public long Id { get; set; }
        public long AssessmentId { get; set; }
        public bool Video { get; set; }
        public string File { get; set; }
        public long Size { get; set; }
        public string OriginalName { get; set; }
        public Dictionary<string, string> Position { get; set; }
    }
    public class AnalysisRec { public long AssessmentId { get; set; } public DateTime Requested { get; set; } public int Images { get; set; } }

    public class Seed
    {
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<User> Users { get; set; } = new List<User>();
        public List<Indication> Indications { get; set; } = new List<Indication>();
        public List<CropTypeDef> CropTypes { get; set; } = new List<CropTypeDef>();
        public List<OrganismCodeDef> OrganismCodes { get; set; } = new List<OrganismCodeDef>();
        public List<OrganismTypeDef> OrganismTypes { get; set; } = new List<OrganismTypeDef>();
        public List<RatingTypeDef> RatingTypes { get; set; } = new List<RatingTypeDef>();
        public List<EvalMethodDef> EvalMethodTypes { get; set; } = new List<EvalMethodDef>();
        public List<ClassDef> Classes { get; set; } = new List<ClassDef>();
        public List<PhotoTypeDef> PhotoTypes { get; set; } = new List<PhotoTypeDef>();
        public List<PartRatedCodeDef> PartRatedCodes { get; set; } = new List<PartRatedCodeDef>();
        public List<PartRatedDef> PartsRated { get; set; } = new List<PartRatedDef>();
        public List<PredefEvalDef> PredefinedEvaluations { get; set; } = new List<PredefEvalDef>();
        public List<TrialDef> Trials { get; set; } = new List<TrialDef>();
        public List<AssessmentDef> Assessments { get; set; } = new List<AssessmentDef>();
    }

    /// <summary>A business answer: HTTP status and the JSON object to send.</summary>
    public record Answer(int Status, object Body, bool Failed = false)
    {
        public static Answer Ok(object body) => new Answer(200, body);
        public static Answer Fail(string errors, int status = 200) => new Answer(status, new { success = false, errors, message = errors }, true);
    }

    public class Store
    {
        public const string ChoiceError = "Select a valid choice. That choice is not one of the available choices.";
        public const string WrongParameters = "Wrong parameters";
        public const string NotInAssessment = "Error. The combination does not belong to the assessment.";

        readonly object gate = new object();
        readonly Seed data;
        readonly List<SampleRec> samples = new List<SampleRec>();
        readonly List<MediaRec> media = new List<MediaRec>();
        readonly List<AnalysisRec> analyses = new List<AnalysisRec>();
        readonly Dictionary<string, (string User, DateTime Seen)> sessions = new Dictionary<string, (string, DateTime)>();
        readonly TimeSpan sessionTtl;
        long nextId;

        public Store(string seedPath, TimeSpan sessionTtl)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            };
            data = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath), settings);
            this.sessionTtl = sessionTtl;
            var ids = data.Trials.SelectMany(t => t.Plots.Select(p => p.Id).Append(t.Id))
                .Concat(data.Assessments.Select(a => a.Id))
                .Concat(data.Assessments.SelectMany(a => a.Crops).SelectMany(c => c.Organisms.Select(o => o.Id).Append(c.Id)))
                .Concat(AllCombinations().Select(c => c.Id))
                .Concat(data.PartsRated.Select(p => p.Id));
            nextId = ids.DefaultIfEmpty(0).Max() + 1;
        }

        IEnumerable<CombDef> AllCombinations() =>
            data.Assessments.SelectMany(a => a.Crops).SelectMany(c => c.Organisms).SelectMany(o => o.Combinations);

        // ---------------------------------------------------------------- sessions and users

        public User CheckLogin(string username, string password)
        {
            lock (gate)
            {
                return data.Users.FirstOrDefault(u => u.Username == username && u.Password == password);
            }
        }

        public string NewSession(User user)
        {
            var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (gate)
            {
                sessions[id] = (user.Username, DateTime.UtcNow);
            }
            return id;
        }

        public User SessionUser(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return null;
            }
            lock (gate)
            {
                if (!sessions.TryGetValue(sessionId, out var s) || DateTime.UtcNow - s.Seen > sessionTtl)
                {
                    sessions.Remove(sessionId);
                    return null;
                }
                sessions[sessionId] = (s.User, DateTime.UtcNow);
                return data.Users.FirstOrDefault(u => u.Username == s.User);
            }
        }

        public object UserInfo(User user)
        {
            lock (gate)
            {
                var groups = data.Groups.Where(g => user.Groups.Contains(g.Id)).Select(g => new { id = g.Id, name = g.Name }).ToArray();
                return new { success = true, username = user.Username, email = user.Email ?? "", groups };
            }
        }

        public Answer PasswordReset(string email)
        {
            lock (gate)
            {
                var user = data.Users.FirstOrDefault(u => !string.IsNullOrEmpty(email) && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    return Answer.Fail("There is no user registered with this e-mail address");
                }
                return Answer.Ok(new { success = true, message = "We have e-mailed the instructions to reset the password to " + user.Email });
            }
        }

        // ---------------------------------------------------------------- lookups

        bool Visible(User user, TrialDef trial) => trial != null && user.Groups.Contains(trial.OwnerGroupId);

        AssessmentDef VisibleAssessment(User user, long id)
        {
            var a = data.Assessments.FirstOrDefault(x => x.Id == id);
            return a != null && Visible(user, data.Trials.FirstOrDefault(t => t.Id == a.TrialId)) ? a : null;
        }

        (AssessmentDef, CropDef) VisibleCrop(User user, long cropId)
        {
            foreach (var a in data.Assessments)
            {
                var crop = a.Crops.FirstOrDefault(c => c.Id == cropId);
                if (crop != null)
                {
                    return VisibleAssessment(user, a.Id) != null ? (a, crop) : (null, null);
                }
            }
            return (null, null);
        }

        static long? Id(string text) => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

        object PhotoTypeJson(long id)
        {
            var p = data.PhotoTypes.FirstOrDefault(x => x.Id == id) ?? new PhotoTypeDef { Id = id, Code = "", Name = "" };
            return new { id = p.Id, code = p.Code, name = p.Name, description = p.Description ?? "" };
        }

        object PartRatedCodeJson(long id)
        {
            var p = data.PartRatedCodes.FirstOrDefault(x => x.Id == id) ?? new PartRatedCodeDef { Id = id, Code = "", Name = "" };
            return new { id = p.Id, code = p.Code, name = p.Name ?? "" };
        }

        object PartRatedJson(long id)
        {
            var p = data.PartsRated.FirstOrDefault(x => x.Id == id) ?? new PartRatedDef { Id = id, Name = "" };
            return new { id = p.Id, name = p.Name, photo_type = PhotoTypeJson(p.PhotoType), part_rated_code = PartRatedCodeJson(p.PartRatedCode) };
        }

        object RatingTypeJson(long id)
        {
            var r = data.RatingTypes.FirstOrDefault(x => x.Id == id) ?? new RatingTypeDef { Id = id, Code = "", Name = "" };
            return new { id = r.Id, code = r.Code, name = r.Name };
        }

        object EvalMethodJson(long id)
        {
            var e = data.EvalMethodTypes.FirstOrDefault(x => x.Id == id) ?? new EvalMethodDef { Id = id, Name = "", Use = "" };
            return new { id = e.Id, name = e.Name, use = e.Use ?? "" };
        }

        // The name shown for an organism: its organism type, else its organism code.
        (long Id, string Name, long Indication) OrganismIdentity(OrganismDef o)
        {
            var type = data.OrganismTypes.FirstOrDefault(t => t.Id == o.OrganismType);
            var code = data.OrganismCodes.FirstOrDefault(c => c.Id == (type?.OrganismCode ?? o.OrganismCode));
            return type != null ? (type.Id, type.Name, code?.Indication ?? 0) : (code?.Id ?? 0, code?.Code ?? "", code?.Indication ?? 0);
        }

        string CropTypeName(long id) => data.CropTypes.FirstOrDefault(c => c.Id == id)?.Name ?? "";

        // ---------------------------------------------------------------- trials and assessments

        object AssessmentJson(AssessmentDef a)
        {
            var trial = data.Trials.First(t => t.Id == a.TrialId);
            var own = samples.Where(s => s.AssessmentId == a.Id).ToList();
            var images = own.Where(s => s.File != null).ToList();
            var combs = a.Crops.SelectMany(c => c.Organisms).SelectMany(o => o.Combinations).ToList();
            var parts = combs.Select(c => c.PartRated).Concat(a.PartsRated).Distinct().ToList();
            return new
            {
                id = a.Id,
                ev_number = a.EvNumber,
                ev_date = a.EvDate,
                use = a.Use,
                user = a.User,
                state = a.State,
                comment = a.Comment ?? "",
                trial_id = a.TrialId,
                num_images = images.Count,
                num_plots_with_images = images.Select(s => s.PlotId).Distinct().Count(),
                num_plots_with_assessments = own.Where(s => s.File != null || s.ValueCount > 0).Select(s => s.PlotId).Distinct().Count(),
                num_general_images = media.Count(m => m.AssessmentId == a.Id && !m.Video),
                num_general_videos = media.Count(m => m.AssessmentId == a.Id && m.Video),
                parts_rated = parts.Select(PartRatedJson).ToArray(),
                sample_class = combs.Select(c => c.SampleClass).Distinct().ToArray(),
                sample_types = parts.Select(p => data.PartsRated.FirstOrDefault(x => x.Id == p)?.Name ?? "").Distinct().ToArray(),
                crops = a.Crops.Select(c => new
                {
                    id = c.Id,
                    variety = c.Variety ?? "",
                    gs_from = c.GsFrom ?? "",
                    gs_to = c.GsTo ?? "",
                    crop_type = new { id = c.CropType, name = CropTypeName(c.CropType) },
                    organisms = c.Organisms.Select(o =>
                    {
                        var ident = OrganismIdentity(o);
                        return new
                        {
                            id = o.Id,
                            gs_from = o.GsFrom ?? "",
                            gs_to = o.GsTo ?? "",
                            organism_type = new { id = ident.Id, name = ident.Name, indication = ident.Indication },
                            combinations = o.Combinations.Select(m => new
                            {
                                id = m.Id,
                                sample_size = m.SampleSize,
                                subsamples_number = m.SubsamplesNumber,
                                rating_type = RatingTypeJson(m.RatingType),
                                sample_class = m.SampleClass,
                                eval_method_type = EvalMethodJson(m.EvalMethodType),
                                part_rated = PartRatedJson(m.PartRated),
                                Use = string.IsNullOrEmpty(m.Use) ? a.Use : m.Use,
                            }).ToArray(),
                        };
                    }).ToArray(),
                }).ToArray(),
                CodeTrial = trial.Code,
                NumPlots = trial.Plots.Count,
            };
        }

        object TrialJson(TrialDef t)
        {
            var assessments = data.Assessments.Where(a => a.TrialId == t.Id).ToList();
            var crops = t.CropTypes.Select(CropTypeName)
                .Concat(assessments.SelectMany(a => a.Crops).Select(c => CropTypeName(c.CropType))).Distinct().ToArray();
            var organisms = assessments.SelectMany(a => a.Crops).SelectMany(c => c.Organisms).ToList();
            var names = organisms.Select(o => OrganismIdentity(o).Name).Where(n => !n.Contains("NNNNN")).Distinct().ToArray();
            var ids = assessments.Select(a => a.Id).ToList();
            return new
            {
                id = t.Id,
                code = t.Code,
                title = t.Title,
                year = t.Year,
                use = t.Use,
                indication = t.Indication ?? "",
                owner_group_id = t.OwnerGroupId,
                crops,
                organisms = names,
                string_crops = string.Join(", ", crops),
                string_organisms = string.Join(", ", names),
                num_assessments = assessments.Count,
                num_images = samples.Count(s => s.File != null && ids.Contains(s.AssessmentId)),
                num_plots = t.Plots.Count,
                latest_assessment_date = assessments.Select(a => a.EvDate).DefaultIfEmpty(t.Year + "-01-01").Max(),
                organism_codes = organisms.GroupBy(o => OrganismIdentity(o).Name).Select(g => new
                {
                    name = g.Key,
                    gs_from_code = g.First().GsFrom ?? "",
                    gs_to_code = g.First().GsTo ?? "",
                }).ToArray(),
                plots = t.Plots.OrderBy(p => p.Number).Select(p => new
                {
                    id = p.Id,
                    number = p.Number,
                    treat_number = p.TreatNumber,
                    block = p.Block,
                    column_number = p.ColumnNumber,
                }).ToArray(),
            };
        }

        public Answer Trials(User user, string trial)
        {
            lock (gate)
            {
                var list = data.Trials.Where(t => Visible(user, t));
                if (trial != null)
                {
                    var id = Id(trial);
                    if (id == null)
                    {
                        return Answer.Fail(ChoiceError, 400);
                    }
                    list = list.Where(t => t.Id == id);
                }
                return Answer.Ok(new { success = true, trials = list.Select(TrialJson).ToArray() });
            }
        }

        public Answer Assessments(User user, string trialId)
        {
            lock (gate)
            {
                var id = Id(trialId);
                if (id == null)
                {
                    return Answer.Fail(ChoiceError, 400);
                }
                var trial = data.Trials.FirstOrDefault(t => t.Id == id);
                var list = Visible(user, trial) ? data.Assessments.Where(a => a.TrialId == id).Select(AssessmentJson).ToArray() : new object[0];
                return Answer.Ok(new { success = true, trial_assessments = list });
            }
        }

        // ---------------------------------------------------------------- catalogues

        object PredefinedJson(PredefEvalDef e)
        {
            var combs = e.Combinations.Select(c =>
            {
                var type = data.OrganismTypes.FirstOrDefault(t => t.Id == c.OrganismType);
                return new
                {
                    organism_type = type == null ? null : new { id = type.Id, name = type.Name, gs_from_code = type.GsFromCode ?? "", gs_to_code = type.GsToCode ?? "" },
                    eval_method_type = EvalMethodJson(c.EvalMethodType),
                    rating_type = RatingTypeJson(c.RatingType),
                    part_rated = PartRatedJson(c.PartRated),
                    sample_class = c.SampleClass,
                    sample_size = c.SampleSize,
                    subsamples_number = c.SubsamplesNumber,
                };
            }).ToArray();
            return new
            {
                id = e.Id,
                name = e.Name,
                description = e.Description ?? "",
                indication = e.Indication,
                predefined_combinations = combs,
                predefined_combintaions = combs,
            };
        }

        public Answer PredefinedEvaluations(string indication)
        {
            lock (gate)
            {
                var id = Id(indication);
                var list = data.PredefinedEvaluations.Where(e => indication == null || e.Indication == id).Select(PredefinedJson).ToArray();
                return Answer.Ok(new { success = true, predefined_evaluations = list });
            }
        }

        object OrganismTypeJson(OrganismTypeDef t) => new
        {
            id = t.Id,
            name = t.Name,
            gs_from_code = t.GsFromCode ?? "",
            gs_to_code = t.GsToCode ?? "",
            organism_code = t.OrganismCode,
            indication = data.OrganismCodes.FirstOrDefault(c => c.Id == t.OrganismCode)?.Indication ?? 0,
        };

        public Answer OrganismTypesByIndication(string indication)
        {
            lock (gate)
            {
                var id = Id(indication);
                var codes = data.OrganismCodes.Where(c => indication == null || c.Indication == id).Select(c => c.Id).ToList();
                var list = data.OrganismTypes.Where(t => codes.Contains(t.OrganismCode)).Select(OrganismTypeJson).ToArray();
                return Answer.Ok(new { success = true, organism_types = list });
            }
        }

        public Answer OrganismCodes(User user, string indication, string crop)
        {
            lock (gate)
            {
                var ind = Id(indication);
                if (indication != null && !data.Indications.Any(i => i.Code == ind))
                {
                    return Answer.Fail(ChoiceError, 400);
                }
                var codes = data.OrganismCodes.Where(c => indication == null || c.Indication == ind);
                if (crop != null)
                {
                    var cropId = Id(crop);
                    var found = cropId == null ? (null, null) : VisibleCrop(user, cropId.Value);
                    if (found.Item2 == null)
                    {
                        return Answer.Fail(ChoiceError, 400);
                    }
                    codes = codes.Where(c => c.CropTypes.Count == 0 || c.CropTypes.Contains(found.Item2.CropType));
                }
                var list = codes.Select(c => new { id = c.Id, code = c.Code, scientific_name = c.ScientificName ?? "", indication = c.Indication }).ToArray();
                return Answer.Ok(new { success = true, organism_codes = list });
            }
        }

        public Answer OrganismIndications()
        {
            lock (gate)
            {
                return Answer.Ok(new { success = true, indications = data.Indications.Select(i => new { code = i.Code, name = i.Name }).ToArray() });
            }
        }

        public Answer OrganismTypes(string organismCode)
        {
            lock (gate)
            {
                var id = Id(organismCode);
                return Answer.Ok(new { success = true, organisms = data.OrganismTypes.Where(t => t.OrganismCode == id).Select(OrganismTypeJson).ToArray() });
            }
        }

        IEnumerable<RatingTypeDef> RatingTypesFor(long? organismCode) =>
            data.RatingTypes.Where(r => organismCode != null && (r.OrganismCodes.Count == 0 || r.OrganismCodes.Contains(organismCode.Value))
                && data.OrganismCodes.Any(c => c.Id == organismCode));

        public Answer RatingTypes(string organismCode)
        {
            lock (gate)
            {
                var list = RatingTypesFor(Id(organismCode)).Select(r => new { id = r.Id, code = r.Code, name = r.Name }).ToArray();
                return Answer.Ok(new { success = true, rating_types = list });
            }
        }

        public Answer EvalMethodTypes(string organismCode, string ratingType)
        {
            lock (gate)
            {
                var rating = Id(ratingType);
                var valid = RatingTypesFor(Id(organismCode)).Any(r => r.Id == rating);
                var list = data.EvalMethodTypes.Where(e => valid && (e.RatingTypes.Count == 0 || e.RatingTypes.Contains(rating.Value)))
                    .Select(e => new { id = e.Id, name = e.Name, use = e.Use ?? "" }).ToArray();
                return Answer.Ok(new { success = true, evaluation_method_types = list });
            }
        }

        public Answer Classes(string organismCode, string ratingType)
        {
            lock (gate)
            {
                var rating = Id(ratingType);
                var valid = RatingTypesFor(Id(organismCode)).Any(r => r.Id == rating);
                var list = data.Classes.Where(c => valid && (c.RatingTypes.Count == 0 || c.RatingTypes.Contains(rating.Value)))
                    .Select(c => new { id = c.Id, name = c.Name }).ToArray();
                return Answer.Ok(new { success = true, evaluation_method_types = list });
            }
        }

        public Answer PhotoTypes()
        {
            lock (gate)
            {
                return Answer.Ok(new { success = true, photo_types = data.PhotoTypes.Select(p => PhotoTypeJson(p.Id)).ToArray() });
            }
        }

        public Answer PartRatedCodes(string photoType)
        {
            lock (gate)
            {
                var id = Id(photoType);
                return Answer.Ok(new { success = true, part_rated_codes = data.PartRatedCodes.Where(p => p.PhotoType == id).Select(p => PartRatedCodeJson(p.Id)).ToArray() });
            }
        }

        // ---------------------------------------------------------------- edits

        public Answer EditAssessment(User user, string assessment, string evNumber, string evDate, string comment)
        {
            lock (gate)
            {
                var id = Id(assessment);
                var a = id == null ? null : VisibleAssessment(user, id.Value);
                if (a == null || evNumber == null || evNumber.Trim().Length != 3
                    || !DateTime.TryParseExact(evDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return Answer.Fail(WrongParameters);
                }
                a.EvNumber = evNumber.Trim();
                a.EvDate = evDate;
                if (comment != null)
                {
                    a.Comment = comment;
                }
                return Answer.Ok(new { success = true });
            }
        }

        // Checks a sample (assessment, plot, part rated, combination values) as /edit/evaluation/ and /import/image/ send it.
        string CheckSample(User user, string assessment, string plot, string partRated, string combinations,
            out AssessmentDef a, out long plotId, out long partId, out int valueCount)
        {
            a = null; plotId = 0; partId = 0; valueCount = 0;
            var id = Id(assessment);
            a = id == null ? null : VisibleAssessment(user, id.Value);
            if (a == null)
            {
                return WrongParameters;
            }
            var trialId = a.TrialId;
            var trial = data.Trials.First(t => t.Id == trialId);
            var p = Id(plot);
            if (p == null || !trial.Plots.Any(x => x.Id == p))
            {
                return WrongParameters;
            }
            plotId = p.Value;
            var combs = a.Crops.SelectMany(c => c.Organisms).SelectMany(o => o.Combinations).ToList();
            var pr = Id(partRated);
            if (pr == null || !combs.Any(c => c.PartRated == pr) && !a.PartsRated.Contains(pr.Value))
            {
                return WrongParameters;
            }
            partId = pr.Value;
            JArray values;
            try
            {
                values = string.IsNullOrWhiteSpace(combinations) ? new JArray() : JArray.Parse(combinations);
            }
            catch (JsonException)
            {
                return WrongParameters;
            }
            foreach (var v in values)
            {
                if (v.Type != JTokenType.Object || v["id"] == null || v["id"].Type != JTokenType.Integer
                    || v["value"] != null && v["value"].Type != JTokenType.Null && v["value"].Type != JTokenType.Integer && v["value"].Type != JTokenType.Float)
                {
                    return WrongParameters;
                }
                var comb = combs.FirstOrDefault(c => c.Id == (long)v["id"]);
                if (comb == null || comb.PartRated != partId)
                {
                    return NotInAssessment;
                }
                if (v["value"] != null && v["value"].Type != JTokenType.Null)
                {
                    valueCount++;
                }
            }
            return null;
        }

        SampleRec AddSample(User user, AssessmentDef a, long plotId, long partId, string combinations, int valueCount)
        {
            var sample = new SampleRec
            {
                Id = nextId++,
                AssessmentId = a.Id,
                PlotId = plotId,
                PartRatedId = partId,
                SampleNumber = samples.Count(s => s.AssessmentId == a.Id && s.PlotId == plotId && s.PartRatedId == partId) + 1,
                Values = string.IsNullOrWhiteSpace(combinations) ? "[]" : combinations,
                ValueCount = valueCount,
                Username = user.Username,
                Received = DateTime.UtcNow,
            };
            samples.Add(sample);
            return sample;
        }

        public Answer EditEvaluation(User user, string assessment, string plot, string partRated, string combinations)
        {
            lock (gate)
            {
                var error = CheckSample(user, assessment, plot, partRated, combinations, out var a, out var plotId, out var partId, out var count);
                if (error != null)
                {
                    return Answer.Fail(error);
                }
                var sample = AddSample(user, a, plotId, partId, combinations, count);
                return Answer.Ok(new { success = true, sample_number = sample.SampleNumber });
            }
        }

        public Answer ImportImage(User user, string assessment, string plot, string partRated, string combinations,
            string file, string originalName, Dictionary<string, string> position)
        {
            lock (gate)
            {
                if (file == null)
                {
                    return Answer.Fail(WrongParameters);
                }
                var error = CheckSample(user, assessment, plot, partRated, combinations, out var a, out var plotId, out var partId, out var count);
                if (error != null)
                {
                    return Answer.Fail(error);
                }
                var sample = AddSample(user, a, plotId, partId, combinations, count);
                sample.File = file;
                sample.OriginalName = originalName;
                sample.Position = position;
                return Answer.Ok(new { success = true, sample_number = sample.SampleNumber });
            }
        }

        public Answer ImportGeneral(User user, string assessment, bool video, string file, long size, string originalName,
            Dictionary<string, string> position)
        {
            lock (gate)
            {
                var id = Id(assessment);
                var a = id == null ? null : VisibleAssessment(user, id.Value);
                if (a == null || file == null)
                {
                    return Answer.Fail(WrongParameters);
                }
                media.Add(new MediaRec
                {
                    Id = nextId++,
                    AssessmentId = a.Id,
                    Video = video,
                    File = file,
                    Size = size,
                    OriginalName = originalName,
                    Position = position,
                });
                return Answer.Ok(new { success = true });
            }
        }

        public Answer EditSubsamples(User user, string assessment, string partRated, string value)
        {
            lock (gate)
            {
                var id = Id(assessment);
                var a = id == null ? null : VisibleAssessment(user, id.Value);
                var pr = Id(partRated);
                var v = Id(value);
                var combs = a == null ? new List<CombDef>()
                    : a.Crops.SelectMany(c => c.Organisms).SelectMany(o => o.Combinations).Where(c => c.PartRated == pr).ToList();
                if (combs.Count == 0 || v == null || v < 1 || v > 250)
                {
                    return Answer.Fail(WrongParameters);
                }
                combs.ForEach(c => c.SubsamplesNumber = v.Value);
                return Answer.Ok(new { success = true });
            }
        }

        public Answer EditCropGs(User user, string crop, string gsFrom, string gsTo)
        {
            lock (gate)
            {
                var id = Id(crop);
                var found = id == null ? (null, null) : VisibleCrop(user, id.Value);
                if (found.Item2 == null)
                {
                    return Answer.Fail(WrongParameters);
                }
                found.Item2.GsFrom = gsFrom ?? "";
                found.Item2.GsTo = gsTo ?? "";
                return Answer.Ok(new { success = true });
            }
        }

        public Answer EditOrganismGs(User user, string organism, string gsFrom, string gsTo)
        {
            lock (gate)
            {
                var id = Id(organism);
                var o = data.Assessments.Where(a => VisibleAssessment(user, a.Id) != null)
                    .SelectMany(a => a.Crops).SelectMany(c => c.Organisms).FirstOrDefault(x => x.Id == id);
                if (o == null)
                {
                    return Answer.Fail(WrongParameters);
                }
                o.GsFrom = gsFrom ?? "";
                o.GsTo = gsTo ?? "";
                return Answer.Ok(new { success = true });
            }
        }

        // ---------------------------------------------------------------- combinations, copies, analysis

        public Answer AddCombination(User user, IDictionary<string, string> form)
        {
            string F(string key) => form.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
            lock (gate)
            {
                var required = new[] { "crop", "eval_method", "rating_type", "part_rated_code", "photo_type", "sample_class", "sample_size" };
                var missing = required.FirstOrDefault(k => F(k) == null);
                if (missing != null)
                {
                    return Answer.Fail(missing + ": This field is required.", 400);
                }
                var cropId = Id(F("crop"));
                var (a, crop) = cropId == null ? (null, null) : VisibleCrop(user, cropId.Value);
                var typeId = Id(F("organism_type") ?? "");
                var codeId = Id(F("organism_code") ?? "");
                var type = typeId > 0 ? data.OrganismTypes.FirstOrDefault(t => t.Id == typeId) : null;
                var code = type == null && codeId > 0 ? data.OrganismCodes.FirstOrDefault(c => c.Id == codeId) : null;
                var method = data.EvalMethodTypes.FirstOrDefault(e => e.Id == Id(F("eval_method")));
                var rating = data.RatingTypes.FirstOrDefault(r => r.Id == Id(F("rating_type")));
                var photo = data.PhotoTypes.FirstOrDefault(p => p.Id == Id(F("photo_type")));
                var prCode = data.PartRatedCodes.FirstOrDefault(p => p.Id == Id(F("part_rated_code")) && p.PhotoType == photo?.Id);
                if (crop == null || method == null || rating == null || photo == null || prCode == null
                    || typeId > 0 && type == null || type == null && code == null)
                {
                    return Answer.Fail(type == null && code == null && typeId == null && codeId == null
                        ? "organism_code: This field is required." : ChoiceError, 400);
                }
                var sampleClass = Id(F("sample_class"));
                var sampleSize = Id(F("sample_size"));
                var subsamples = F("subsamples_number") == null ? 1 : Id(F("subsamples_number"));
                if (sampleClass == null || sampleSize == null || subsamples == null)
                {
                    return Answer.Fail("Enter a whole number.", 400);
                }
                var gsFrom = F("gs_from") ?? type?.GsFromCode ?? "";
                var gsTo = F("gs_to") ?? type?.GsToCode ?? "";
                var use = a.Use == "TRAINING" ? 1 : 2;
                var organism = crop.Organisms.FirstOrDefault(o => (type != null ? o.OrganismType == type.Id : o.OrganismType == null && o.OrganismCode == code.Id)
                    && (o.GsFrom ?? "") == gsFrom && (o.GsTo ?? "") == gsTo);
                var partRated = data.PartsRated.FirstOrDefault(p => p.PhotoType == photo.Id && p.PartRatedCode == prCode.Id);
                if (organism != null && organism.Combinations.Any(c => c.EvalMethodType == method.Id && c.RatingType == rating.Id
                    && c.PartRated == partRated?.Id))
                {
                    return Answer.Ok(new { success = false, use = 0, errors = "Selected combination already exists" });
                }
                if (F("confirmation")?.ToLowerInvariant() != "true")
                {
                    return Answer.Ok(new { success = false, use, errors = "Confirmation required" });
                }
                if (organism == null)
                {
                    organism = new OrganismDef { Id = nextId++, OrganismType = type?.Id, OrganismCode = type?.OrganismCode ?? code.Id, GsFrom = gsFrom, GsTo = gsTo };
                    crop.Organisms.Add(organism);
                }
                if (partRated == null)
                {
                    partRated = new PartRatedDef { Id = nextId++, Name = photo.Code + " " + prCode.Code, PhotoType = photo.Id, PartRatedCode = prCode.Id };
                    data.PartsRated.Add(partRated);
                }
                if (!a.PartsRated.Contains(partRated.Id))
                {
                    a.PartsRated.Add(partRated.Id);
                }
                var comb = new CombDef
                {
                    Id = nextId++,
                    EvalMethodType = method.Id,
                    RatingType = rating.Id,
                    PartRated = partRated.Id,
                    SampleClass = sampleClass.Value.ToString(CultureInfo.InvariantCulture),
                    SampleSize = sampleSize.Value,
                    SubsamplesNumber = subsamples.Value,
                    Use = a.Use,
                };
                organism.Combinations.Add(comb);
                return Answer.Ok(new { success = true, use, errors = "", combination_id = comb.Id });
            }
        }

        public Answer CopyAssessment(User user, string assessmentId, string evNumber, string evDate)
        {
            lock (gate)
            {
                var id = Id(assessmentId);
                var source = id == null ? null : VisibleAssessment(user, id.Value);
                if (source == null || evNumber == null || evNumber.Trim().Length != 3
                    || !DateTime.TryParseExact(evDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return Answer.Fail(WrongParameters);
                }
                if (data.Assessments.Any(x => x.TrialId == source.TrialId && x.EvNumber == evNumber.Trim()))
                {
                    return Answer.Fail("Eval number already exists in the trial");
                }
                var copy = new AssessmentDef
                {
                    Id = nextId++,
                    TrialId = source.TrialId,
                    EvNumber = evNumber.Trim(),
                    EvDate = evDate,
                    Use = source.Use,
                    User = user.Username,
                    PartsRated = source.PartsRated.ToList(),
                    Crops = source.Crops.Select(c => new CropDef
                    {
                        Id = nextId++,
                        CropType = c.CropType,
                        Variety = c.Variety,
                        GsFrom = c.GsFrom,
                        GsTo = c.GsTo,
                        Organisms = c.Organisms.Select(o => new OrganismDef
                        {
                            Id = nextId++,
                            OrganismCode = o.OrganismCode,
                            OrganismType = o.OrganismType,
                            GsFrom = o.GsFrom,
                            GsTo = o.GsTo,
                            Combinations = o.Combinations.Select(m => new CombDef
                            {
                                Id = nextId++,
                                EvalMethodType = m.EvalMethodType,
                                RatingType = m.RatingType,
                                PartRated = m.PartRated,
                                SampleClass = m.SampleClass,
                                SampleSize = m.SampleSize,
                                SubsamplesNumber = m.SubsamplesNumber,
                                Use = m.Use,
                            }).ToList(),
                        }).ToList(),
                    }).ToList(),
                };
                data.Assessments.Add(copy);
                return Answer.Ok(new { success = true, id = copy.Id, assessment_id = copy.Id });
            }
        }

        public Answer LaunchAlgorithms(User user, string assessment)
        {
            lock (gate)
            {
                var id = Id(assessment);
                var a = id == null ? null : VisibleAssessment(user, id.Value);
                if (a == null)
                {
                    return Answer.Fail(WrongParameters, 400);
                }
                var images = samples.Count(s => s.AssessmentId == a.Id && s.File != null);
                analyses.Add(new AnalysisRec { AssessmentId = a.Id, Requested = DateTime.UtcNow, Images = images });
                return Answer.Ok(new { success = true, num_images = images, num_calls = analyses.Count(x => x.AssessmentId == a.Id) });
            }
        }
    }
}
