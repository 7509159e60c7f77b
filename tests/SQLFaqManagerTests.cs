/*
 * xUnit tests for SQLFaqManager against a real SQLite file. xUnit builds a new instance per test,
 * so each test gets its own temporary database, cache and manager, and Dispose removes them. Open
 * builds another context and manager on the same file but with the same CacheManager. Reading
 * through it shows that data reached the database, and the shared cache lets tests check how
 * cached views stay current across managers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FAQ.BLL.Managers;
using FAQ.BLL.Models.dto;
using Meldevia365.BLL.Factories;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Objects;
using Meldevia365.DAL.EF.DAL;
using Meldevia365.DAL.UnitOfWork;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FAQ.Tests
{
    public class SQLFaqManagerTests : IDisposable
    {
        /// <summary>
        /// A random file name per instance keeps tests from seeing each other's data.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        /// <summary>
        /// One cache for every manager that Open builds, so all managers of a test read and clear
        /// the same entries.
        /// </summary>
        private readonly CacheManager _cacheManager = new CacheManager();
        private readonly List<Meldevia365Entities> _contexts = new List<Meldevia365Entities>();
        private readonly IFaqManager _faq;

        public SQLFaqManagerTests()
        {
            _faq = Open();
        }

        public void Dispose()
        {
            _contexts.ForEach(context => context.Dispose());
            // Pooled SQLite connections can keep the file open, so the pool is cleared before the
            // file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(_file);
        }

        private IFaqManager Open()
        {
            var context = new Meldevia365Entities("Data Source=" + _file);
            context.Database.EnsureCreated();
            _contexts.Add(context);
            var unitOfWork = new UnitOfWork(context);
            var signedInUser = new PrincipalDto { LoginName = "i:0#.f|membership|anna@contoso.com", DisplayName = "Anna" };
            return new SQLFaqManager(_cacheManager, unitOfWork, null, null,
                new PrincipalManager(unitOfWork, signedInUser),
                new SharepointContextFactory("https://contoso.sharepoint.com/sites/hr"));
        }

        private static SetDto NewSet(string title, bool isGlobal, params string[] questions)
        {
            // One category titled Leave, holding one question per given text, in order, each with
            // a red modern icon.
            var category = new CategoryDto
            {
                Title = "Leave",
                Questions = questions.Select(q => new QuestionDto { Question = q, ModernIcon = new IconDto { Color = "red" } }).ToList()
            };
            return new SetDto { Title = title, IsGlobal = isGlobal, Categories = new List<CategoryDto> { category } };
        }

        [Fact]
        public void AddOrUpdateSet_AddsSetWithRootCategoryFirst()
        {
            SetDto model = NewSet("HR", false, "How many days?", "Who approves?");
            // The database has never seen this Id: the test expects the manager to add a new set,
            // give it its own Id and write that Id back into the model.
            Guid unknownId = Guid.NewGuid();
            model.Id = unknownId;
            model.Categories.Add(new CategoryDto { Title = "Pay", Questions = new List<QuestionDto>() });

            _faq.AddOrUpdateSet(model);

            Assert.NotEqual(unknownId, model.Id);
            // Read through a fresh context, so the assertions check what was saved and not objects
            // still tracked in memory.
            SetDto set = Open().GetSets(false).Single();
            Assert.Equal(model.Id, set.Id);
            // A root category is stored ahead of the caller's categories, which keep their given
            // order.
            Assert.Equal(new[] { "root", "Leave", "Pay" }, set.Categories.Select(c => c.Title));
            Assert.True(set.Categories[0].IsRoot);
            Assert.Equal(new[] { "How many days?", "Who approves?" }, set.Categories[1].Questions.Select(q => q.Question));
            Assert.Equal("red", set.Categories[1].Questions[0].ModernIcon.Color);
            Assert.Equal("Anna", set.CreatedByUser.DisplayName);
        }

        [Fact]
        public void AddOrUpdateSet_UpdatesSetAndItsCachedView()
        {
            SetDto set = _faq.AddOrUpdateSet(NewSet("HR", true, "Q1"));
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp2", UseGlobalSet = true, FaqSet = set });
            // This read caches wp2's view in the shared cache before the update.
            Assert.Equal("HR", _faq.GetView("wp2").FaqSet.Title);

            IFaqManager faq = Open();
            SetDto update = NewSet("People", true, "Q2");
            update.Id = set.Id;
            update.Categories[0].Title = "Pay";
            // The update comes through a second manager. GetView is still expected to show the new
            // title and categories, so the view cached by the first read cannot be served
            // unchanged.
            faq.AddOrUpdateSet(update);

            SetDto shown = faq.GetView("wp2").FaqSet;
            Assert.Equal("People", shown.Title);
            Assert.Equal(new[] { "root", "Pay" }, shown.Categories.Select(c => c.Title));
            update.IsGlobal = false;
            // Making this set non-global while wp2 uses it as a global set is expected to throw;
            // Assert.Throws matches the exact type, so it must be a plain Exception.
            Assert.Throws<Exception>(() => faq.AddOrUpdateSet(update));
        }

        [Fact]
        public void SetFAQSetAsGlobal_MakesSetAndItsViewsGlobal()
        {
            var view = new ViewDto { WebpartId = "wp3", FaqSet = NewSet("Team", false, "Q") };
            _faq.AddOrUpdateView(view);
            ViewDto before = _faq.GetView("wp3");
            Assert.False(before.UseGlobalSet);
            Assert.False(before.FaqSet.IsGlobal);

            // AddOrUpdateView is expected to write the new set's Id into view.FaqSet, and this
            // call relies on that.
            _faq.SetFAQSetAsGlobal(view.FaqSet.Id);

            Assert.Equal("Team", Open().GetSets(true).Single().Title);
            // Read through the first manager after the change, so the cached view must show both
            // the set and the view as global.
            ViewDto after = _faq.GetView("wp3");
            Assert.True(after.UseGlobalSet);
            Assert.True(after.FaqSet.IsGlobal);
        }

        [Fact]
        public void DeleteSet_RemovesSetAndItsViews()
        {
            SetDto set = _faq.AddOrUpdateSet(NewSet("HR", true, "Q"));
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp4", UseGlobalSet = true, FaqSet = set });
            Assert.NotNull(_faq.GetView("wp4"));

            _faq.DeleteSet(set.Id);

            IFaqManager faq = Open();
            Assert.Empty(faq.GetSets(false));
            // Deleting the set also removes its views, so nothing is left for wp4.
            Assert.Null(faq.GetView("wp4"));
        }

        [Fact]
        public void GetSets_FiltersJoinsPageUrlsAndOrdersByTitle()
        {
            SetDto global = _faq.AddOrUpdateSet(NewSet("B", true, "Q"));
            _faq.AddOrUpdateSet(NewSet("A", false, "Q"));
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp5a", UseGlobalSet = true, FaqSet = global, PageUrl = "/sites/hr/Pages/faq.aspx" });
            // Two views of the same global set: one page URL is site-relative, the other absolute
            // with the site path repeated.
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp5b", UseGlobalSet = true, FaqSet = global, PageUrl = "https://contoso.sharepoint.com/sites/hr/sites/hr/Pages/faq.aspx" });

            List<SetDto> all = _faq.GetSets(false).ToList();
            Assert.Equal(new[] { "A", "B" }, all.Select(s => s.Title));
            // Both sets were created by the same signed-in user, so a single principal row serves
            // them.
            Assert.Single(all.Select(s => s.CreatedBy).Distinct());
            SetDto onlyGlobal = _faq.GetSets(true).Single();
            Assert.Equal("B", onlyGlobal.Title);
            // The two stored URLs are expected to become the same absolute address, which PageUrls
            // lists once.
            Assert.Equal(new[] { "https://contoso.sharepoint.com/sites/hr/Pages/faq.aspx" }, onlyGlobal.PageUrls);
        }

        [Fact]
        public void GetView_GivesNullForUnknownWebpartAndCachesKnownView()
        {
            // An unknown webpart gives null rather than an exception.
            Assert.Null(_faq.GetView("wp6"));
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp6", FaqSet = NewSet("Own", false, "Q") });

            ViewDto view = _faq.GetView("wp6");
            Assert.False(view.UseGlobalSet);
            Assert.Equal("Own", view.FaqSet.Title);
            // Index 1 is used because index 0 is the root category the manager adds.
            Assert.Equal(new[] { "Q" }, view.FaqSet.Categories[1].Questions.Select(q => q.Question));

            var context = new Meldevia365Entities("Data Source=" + _file);
            _contexts.Add(context);
            // Renames the set directly in the database, bypassing the manager and its cache.
            context.Set<FAQ_Set>().Single().Title = "Renamed";
            context.SaveChanges();
            // A fresh manager still sees the old title, so the view is served from the shared
            // cache and not read again.
            Assert.Equal("Own", Open().GetView("wp6").FaqSet.Title);
        }

        [Fact]
        public void AddOrUpdateView_ReplacesPrivateSetWithGlobalSet()
        {
            SetDto global = _faq.AddOrUpdateSet(NewSet("Global", true, "Q"));
            _faq.AddOrUpdateView(new ViewDto { WebpartId = "wp7", FaqSet = NewSet("Own", false, "Q") });
            Assert.Equal("Own", _faq.GetView("wp7").FaqSet.Title);

            IFaqManager faq = Open();
            faq.AddOrUpdateView(new ViewDto { WebpartId = "wp7", UseGlobalSet = true, FaqSet = global });

            // Only the global set remains: switching wp7 to the global set removed its private
            // set.
            Assert.Equal(new[] { "Global" }, faq.GetSets(false).Select(s => s.Title));
            ViewDto view = Open().GetView("wp7");
            Assert.True(view.UseGlobalSet);
            Assert.Equal("Global", view.FaqSet.Title);
        }
    }
}
