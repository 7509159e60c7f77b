/*
 * Stores and reads FAQ sets (ordered categories of ordered questions) and the webpart views that
 * point at them, through a unit of work and its repositories. Each assembled view is cached under
 * the view key prefix plus its webpart id, and every write that touches a set or view removes the
 * cached entries of the affected views so the next GetView rebuilds from the database. A view
 * either points at a global set that many views can share or owns a private set that is deleted
 * and recreated when the view is updated. Read paths turn stored page urls into absolute urls
 * against the host url from the context factory and collapse a repeated site path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldevia365.BLL.Managers;
using Meldevia365.DAL.UnitOfWork;
using FAQ.BLL.Models.dto;
using Meldevia365.DAL.EF.DAL;
using Newtonsoft.Json;
using Meldevia365.BLL.Factories;
using Meldevia365.BLL.Objects;

namespace FAQ.BLL.Managers
{
    public class SQLFaqManager : IFaqManager
    {
        /// <summary>
        /// Full cache key is this prefix plus the webpart id, e.g. webpart "abc" gives
        /// "Faq:View:abc"; GetView fills it and every write path removes it.
        /// </summary>
        private const string ViewCacheKey = "Faq:View:";
        private readonly ICacheManager _cacheManager;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger _logger;
        private readonly IPrincipalManager _principalManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public SQLFaqManager(
            ICacheManager cacheManager,
            IUnitOfWork unitOfWork,
            IAppSettingsManager appSettingsManager,
            ILogger logger,
            IPrincipalManager principalManager,
            ISharepointContextFactory sharepointContextFactory)
        {
            _cacheManager = cacheManager;
            _unitOfWork = unitOfWork;
            _principalManager = principalManager;
            _logger = logger;
            _sharepointContextFactory = sharepointContextFactory;
        }

        /// <summary>
        /// An empty Id or an Id with no stored set both create a new set, and AddNewSet overwrites
        /// model.Id, so the returned model carries the Id actually stored.
        /// </summary>
        public SetDto AddOrUpdateSet(SetDto model)
        {
            _principalManager.GetCurrentPrincipal();

            if (model.Id == Guid.Empty)
            {
                AddNewSet(model);
            }
            else
            {
                // Views are loaded with the set so that UpdateSet can evict the cache entry of
                // every view showing it.
                FAQ_Set dbModel = _unitOfWork.GetRepository<FAQ_Set>().Query(set => set.FAQ_View).FirstOrDefault(x => x.Id == model.Id);
                if (dbModel == null)
                {
                    AddNewSet(model);
                }
                else
                {
                    UpdateSet(model, dbModel);
                }
            }
            return model;
        }

        /// <summary>
        /// Precondition: a set with this id must exist, because the flag is assigned directly on
        /// the FirstOrDefault result. Every view pointing at the set is switched to the global set
        /// and evicted from cache, and all changes are saved together at the end.
        /// </summary>
        public void SetFAQSetAsGlobal(Guid id)
        {
            _unitOfWork.GetRepository<FAQ_Set>().Query().FirstOrDefault(f => f.Id == id).IsGlobal = true;
            foreach (FAQ_View view in _unitOfWork.GetRepository<FAQ_View>().Query().Where(v => v.FAQ_Set.Id == id))
            {
                view.UseGlobalSet = true;
                _cacheManager.Remove(ViewCacheKey + view.WebpartId);
            }
            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Global status cannot be toggled here; it is only turned on through SetFAQSetAsGlobal.
        /// </summary>
        private void UpdateSet(SetDto model, FAQ_Set dbModel)
        {
            if (dbModel.IsGlobal != model.IsGlobal)
            {
                throw new Exception("IsGlobal cannot be changed with update");
            }

            dbModel.Title = model.Title;
            dbModel.ModifiedBy = _principalManager.GetCurrentPrincipal().PrincipalID;
            dbModel.Modified = DateTime.UtcNow;

            // Categories are replaced wholesale rather than merged, so category and question Ids
            // change on every update.
            var categoryRepo = _unitOfWork.GetRepository<FAQ_Category>();
            // ToList copies the collection first so deleting does not modify the collection being
            // enumerated.
            foreach (FAQ_Category category in dbModel.FAQ_Category.ToList())
            {
                categoryRepo.Delete(category);
            }

            dbModel.FAQ_Category = GenerateCategoryList(model, dbModel).ToList();
            // Eviction happens for every view using this set, since each cached view embeds the
            // full category tree.
            foreach (FAQ_View viewToRefresh in dbModel.FAQ_View.ToList())
            {
                _cacheManager.Remove(ViewCacheKey + viewToRefresh.WebpartId);
            }
            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Always assigns a fresh Guid, replacing whatever Id the caller sent, and saves
        /// immediately so the set can be looked up by that Id right after.
        /// </summary>
        private void AddNewSet(SetDto model)
        {
            model.Id = Guid.NewGuid();
            FAQ_Set dbModel = new FAQ_Set
            {
                Id = model.Id,
                IsGlobal = model.IsGlobal,
                Title = model.Title ?? string.Empty,
                Created = DateTime.UtcNow,
                CreatedBy = _principalManager.GetCurrentPrincipal().PrincipalID,
                Modified = DateTime.UtcNow,
                ModifiedBy = _principalManager.GetCurrentPrincipal().PrincipalID
            };

            dbModel.FAQ_Category = GenerateCategoryList(model, dbModel).ToList();

            _unitOfWork.GetRepository<FAQ_Set>().Add(dbModel);
            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Ensures a root category exists: when none is marked root, one is inserted at index 0 of
        /// the caller's own list, so the DTO is mutated. Preconditions: model.Categories and every
        /// category's Questions must be non-null.
        /// </summary>
        private IEnumerable<FAQ_Category> GenerateCategoryList(SetDto model, FAQ_Set dbSet)
        {
            int rootIndex = model.Categories.FindIndex(x => x.IsRoot);
            if (rootIndex == -1)
            {
                CategoryDto rootCategory = new CategoryDto
                {
                    IsRoot = true,
                    Title = "root",
                    Order = 0,
                    PictureUrl = "",
                    ShowShowAllButton = false,
                    Questions = new List<QuestionDto>(),
                    Id = Guid.NewGuid()
                };
                model.Categories.Insert(0, rootCategory);
            }

            // Order comes from the position in the list, not from the DTO's Order value. Example:
            // categories [A, B] with no root become [root, A, B] with orders 0, 1, 2.
            return model.Categories.Select(x => new FAQ_Category
            {
                FAQ_Set = dbSet,
                Id = Guid.NewGuid(),
                IsRoot = x.IsRoot,
                PictureUrl = x.PictureUrl,
                Title = x.Title == null && x.IsRoot ? "root" : x.Title + string.Empty,
                Order = model.Categories.IndexOf(x),
                FAQ_Question = x.Questions.Select(q => new FAQ_Question
                {
                    Question = q.Question != null ? q.Question : "",
                    Answer = q.Answer != null ? q.Answer : "",
                    Icon = q.Icon,
                    ModernIcon = q.ModernIcon != null ? JsonConvert.SerializeObject(q.ModernIcon) : "",
                    Id = Guid.NewGuid(),
                    IsTopFAQ = q.IsTopFAQ,
                    Order = x.Questions.IndexOf(q)
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// SaveChanges runs even when no set matches, which then commits whatever else the unit of
        /// work has pending.
        /// </summary>
        public void DeleteSet(Guid setId)
        {
            var repo = _unitOfWork.GetRepository<FAQ_Set>();
            FAQ_Set dbModel = repo.Query(set => set.FAQ_View).FirstOrDefault(x => x.Id == setId);
            if (dbModel != null)
            {
                repo.Delete(dbModel);

                // Views are read before saving, so their webpart ids are still available after the
                // set is marked for deletion.
                foreach (FAQ_View viewToRefresh in dbModel.FAQ_View.ToList())
                {
                    //make sure it is removed from cache.
                    _cacheManager.Remove(ViewCacheKey + viewToRefresh.WebpartId);
                }
            }
            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Returns null when no set matches. Categories and questions are loaded eagerly and sorted
        /// by their stored Order.
        /// </summary>
        private SetDto GetSet(Guid setId)
        {
            SetDto retval = null;
            FAQ_Set dbModel = _unitOfWork.GetRepository<FAQ_Set>().QueryStrings("FAQ_Category", "FAQ_Category.FAQ_Question").FirstOrDefault(x => x.Id == setId);
            if (dbModel != null)
            {
                // The Uri constructor throws if the host url is not a valid absolute url.
                Uri spHostUrl = new Uri(_sharepointContextFactory.GetSpHostUrl());
                retval = new SetDto
                {
                    Title = dbModel.Title,
                    Id = dbModel.Id,
                    IsGlobal = dbModel.IsGlobal,
                    PageUrls = dbModel.FAQ_View
                    .Where(v => !string.IsNullOrEmpty(v.PageUrl))
                    .Select(v => CombineUrl(spHostUrl, v.PageUrl))
                    .Distinct()
                    .OrderBy(url => url).ToList(),
                    Created = dbModel.Created,
                    CreatedBy = dbModel.CreatedBy,
                    Modified = dbModel.Modified,
                    ModifiedBy = dbModel.ModifiedBy,
                    CreatedByUser = dbModel.CreatedByUser == null ? null : new PrincipalDto
                    {
                        PrincipalID = dbModel.CreatedByUser.PrincipalID,
                        Type = dbModel.CreatedByUser.Type,
                        DisplayName = dbModel.CreatedByUser.DisplayName,
                        LoginName = dbModel.CreatedByUser.LoginName,
                        Email = dbModel.CreatedByUser.Email,
                    },
                    ModifiedByUser = dbModel.ModifiedByUser == null ? null : new PrincipalDto
                    {
                        PrincipalID = dbModel.ModifiedByUser.PrincipalID,
                        Type = dbModel.ModifiedByUser.Type,
                        DisplayName = dbModel.ModifiedByUser.DisplayName,
                        LoginName = dbModel.ModifiedByUser.LoginName,
                        Email = dbModel.ModifiedByUser.Email,
                    },
                    Categories = dbModel.FAQ_Category.Select(c => new CategoryDto
                    {
                        Id = c.Id,
                        IsRoot = c.IsRoot,
                        PictureUrl = c.PictureUrl,
                        Title = c.Title,
                        Order = c.Order,
                        Questions = c.FAQ_Question.Select(q => new QuestionDto
                        {
                            Answer = q.Answer,
                            Question = q.Question,
                            Icon = q.Icon,
                            ModernIcon = string.IsNullOrEmpty(q.ModernIcon) ? null : JsonConvert.DeserializeObject<IconDto>(q.ModernIcon),
                            Id = q.Id,
                            IsTopFAQ = q.IsTopFAQ,
                            Order = q.Order
                        }).OrderBy(g => g.Order).ToList(),
                        ShowShowAllButton = c.FAQ_Question.FirstOrDefault(x => !x.IsTopFAQ) != null
                    }).OrderBy(x => x.Order).ToList()
                };
            }
            return retval;
        }

        /// <summary>
        /// Builds the same DTO shape as GetSet for every set, or only global ones, ordered by
        /// title.
        /// </summary>
        public IEnumerable<SetDto> GetSets(bool onlyGlobal)
        {
            // Because dbSets is typed as IEnumerable, the Select below binds to the in-memory LINQ
            // operators, which lets CombineUrl and JsonConvert run inside the projection.
            IEnumerable<FAQ_Set> dbSets = null;
            if (onlyGlobal)
            {
                dbSets = _unitOfWork.GetRepository<FAQ_Set>().Query().Where(x => x.IsGlobal == true);
            }
            else
            {
                dbSets = _unitOfWork.GetRepository<FAQ_Set>().Query();
            }

            Uri spHostUrl = new Uri(_sharepointContextFactory.GetSpHostUrl());
            return dbSets.Select(x => new SetDto
            {
                Title = x.Title,
                Id = x.Id,
                IsGlobal = x.IsGlobal,
                PageUrls = x.FAQ_View
                .Where(v => !string.IsNullOrEmpty(v.PageUrl))
                .Select(v => CombineUrl(spHostUrl, v.PageUrl))
                .Distinct()
                .OrderBy(url => url).ToList(),
                Created = x.Created,
                CreatedBy = x.CreatedBy,
                Modified = x.Modified,
                ModifiedBy = x.ModifiedBy,
                CreatedByUser = x.CreatedByUser == null ? null : new PrincipalDto
                {
                    PrincipalID = x.CreatedByUser.PrincipalID,
                    Type = x.CreatedByUser.Type,
                    DisplayName = x.CreatedByUser.DisplayName,
                    LoginName = x.CreatedByUser.LoginName,
                    Email = x.CreatedByUser.Email,
                },
                ModifiedByUser = x.ModifiedByUser == null ? null : new PrincipalDto
                {
                    PrincipalID = x.ModifiedByUser.PrincipalID,
                    Type = x.ModifiedByUser.Type,
                    DisplayName = x.ModifiedByUser.DisplayName,
                    LoginName = x.ModifiedByUser.LoginName,
                    Email = x.ModifiedByUser.Email,
                },
                Categories = x.FAQ_Category.Select(c => new CategoryDto
                {
                    Id = c.Id,
                    IsRoot = c.IsRoot,
                    PictureUrl = c.PictureUrl,
                    Title = c.Title,
                    Questions = c.FAQ_Question.Select(q => new QuestionDto
                    {
                        Answer = q.Answer,
                        Question = q.Question,
                        Icon = q.Icon,
                        ModernIcon = string.IsNullOrEmpty(q.ModernIcon) ? null : JsonConvert.DeserializeObject<IconDto>(q.ModernIcon),
                        Id = q.Id,
                        IsTopFAQ = q.IsTopFAQ,
                        Order = q.Order
                    }).OrderBy(g => g.Order).ToList(),
                    ShowShowAllButton = c.FAQ_Question.FirstOrDefault(d => !d.IsTopFAQ) != null,
                    Order = c.Order
                }).OrderBy(f => f.Order).ToList()
            }).OrderBy(f => f.Title).ToList();

        }

        /// <summary>
        /// The whole view with its set is cached under the view key with the long duration; null is
        /// returned when no view has this webpart id or its set cannot be loaded.
        /// </summary>
        public ViewDto GetView(string webpartId)
        {
            return _cacheManager.ExecuteCached(() =>
            {
                ViewDto retval = null;
                // The set is included so its Id is available for the full load through GetSet.
                FAQ_View dbModel = _unitOfWork.GetRepository<FAQ_View>().Query(w => w.FAQ_Set).FirstOrDefault(c => c.WebpartId == webpartId);
                Guid setId = Guid.Empty;
                if (dbModel != null)
                {
                    retval = new ViewDto
                    {
                        Id = dbModel.Id,
                        UseGlobalSet = dbModel.UseGlobalSet,
                        WebpartId = dbModel.WebpartId,
                    };
                    setId = dbModel.FAQ_Set.Id;
                }

                if (retval != null)
                {
                    SetDto set = GetSet(setId);

                    if (set == null)
                    {
                        return null;
                    }
                    else
                    {
                        retval.FaqSet = set;
                    }
                }
                return retval;
            }, CacheDuration.Long, ViewCacheKey + webpartId);
        }

        /// <summary>
        /// Views are matched by webpart id, not by the DTO's Id.
        /// </summary>
        public ViewDto AddOrUpdateView(ViewDto model)
        {
            FAQ_View dbModel = _unitOfWork.GetRepository<FAQ_View>().Query().FirstOrDefault(x => x.WebpartId == model.WebpartId);
            if (dbModel == null)
            {
                AddNewView(model);
            }
            else
            {
                UpdateView(model, dbModel);
            }
            return model;
        }

        /// <summary>
        /// Step order matters: the old private set is deleted and saved first, then a new private
        /// set is created when needed, and only then is the view linked and saved.
        /// </summary>
        private void UpdateView(ViewDto model, FAQ_View dbModel)
        {
            dbModel.UseGlobalSet = model.UseGlobalSet;
            dbModel.WebpartId = model.WebpartId;
            dbModel.LastUpdated = DateTime.UtcNow;
            dbModel.PageUrl = model.PageUrl;

            // Only a private set is deleted; a global set stays because other views may share it.
            FAQ_Set oldSet = dbModel.FAQ_Set;
            if (!oldSet.IsGlobal)
            {
                DeleteSet(oldSet.Id);
            }

            // For a private set, model.FaqSet must be non-null; AddNewSet gives it a new Id, which
            // the lookup below then finds. Example: view on private S1 with UseGlobalSet false
            // deletes S1, creates S2, links the view to S2.
            if (!model.UseGlobalSet)
            {
                model.FaqSet.IsGlobal = false;
                // Copies the stored view Id back so the returned DTO identifies the existing view.
                model.Id = dbModel.Id;
                AddNewSet(model.FaqSet);
            }
            // With UseGlobalSet, FaqSet.Id must name an existing set; a missing one leaves the
            // view with a null set.
            if (model.FaqSet != null)
            {
                dbModel.FAQ_Set = _unitOfWork.GetRepository<FAQ_Set>().Query().FirstOrDefault(x => x.Id == model.FaqSet.Id);
            }

            if (!oldSet.IsGlobal)
            {
                //due to deletion of oldset the Set is no longer attached to anything. Attach it again.
                _unitOfWork.GetRepository<FAQ_View>().Add(dbModel);
            }

            _unitOfWork.SaveChanges();
            // Eviction follows the save so the next GetView rebuilds from committed data.
            _cacheManager.Remove(ViewCacheKey + model.WebpartId);

        }


        /// <summary>
        /// model.FaqSet must be non-null in both modes, because its Id is read for the lookup
        /// below.
        /// </summary>
        private void AddNewView(ViewDto model)
        {
            FAQ_View dbModel = new FAQ_View
            {
                Id = Guid.NewGuid(),
                UseGlobalSet = model.UseGlobalSet,
                WebpartId = model.WebpartId,
                LastUpdated = DateTime.UtcNow,
                PageUrl = model.PageUrl
            };

            // A private set is created first so its newly assigned Id is on model.FaqSet before
            // the view is linked.
            if (!model.UseGlobalSet)
            {
                model.FaqSet.IsGlobal = false;
                AddNewSet(model.FaqSet);
            }

            dbModel.FAQ_Set = _unitOfWork.GetRepository<FAQ_Set>().Query().FirstOrDefault(x => x.Id == model.FaqSet.Id);
            _unitOfWork.GetRepository<FAQ_View>().Add(dbModel);
            _unitOfWork.SaveChanges();
            _cacheManager.Remove(ViewCacheKey + model.WebpartId);
        }

        private string CombineUrl(Uri spHostUrl, string path)
        {
            if (!path.ToLower().StartsWith("http"))
            {
                UriBuilder hostBuilder = new UriBuilder(spHostUrl.Scheme, spHostUrl.Host, spHostUrl.Port, path);
                return hostBuilder.Uri.AbsoluteUri;
            }
            return RemoveDuplicatedSitePath(path);
        }

        private static string RemoveDuplicatedSitePath(string url)
        {
            Uri absoluteUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out absoluteUri))
            {
                return url;
            }

            // Empty entries are removed, so a rebuilt path loses any trailing slash, and only one
            // repetition is removed per call.
            string[] segments = absoluteUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 4
                && string.Equals(segments[0], segments[2], StringComparison.OrdinalIgnoreCase)
                && string.Equals(segments[1], segments[3], StringComparison.OrdinalIgnoreCase))
            {
                string normalizedPath = "/" + string.Join("/", segments.Skip(2));
                // Building from the parsed Uri keeps scheme, host, port, query and fragment, and
                // replaces only the path.
                return new UriBuilder(absoluteUri) { Path = normalizedPath }.Uri.AbsoluteUri;
            }

            return url;
        }
    }
}
