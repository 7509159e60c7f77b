/*
 * Console demo that seeds an FAQ database through IFaqManager and prints what it reads back as
 * JSON. One SQLite context is wrapped in a single UnitOfWork, which both the FAQ manager and the
 * principal manager use. Main saves a global set and a webpart view with its own set, then reads
 * that view and the sets back.
 */
using System;
using System.Collections.Generic;
using FAQ.BLL.Managers;
using FAQ.BLL.Models.dto;
using Meldevia365.BLL.Factories;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Objects;
using Meldevia365.DAL.EF.DAL;
using Meldevia365.DAL.UnitOfWork;
using Newtonsoft.Json;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The first argument, when given, is the SQLite file path; otherwise faq.db in the
            // working directory is used. The using declaration disposes the context when Main
            // returns.
            using var context = new Meldevia365Entities("Data Source=" + (args.Length > 0 ? args[0] : "faq.db"));
            // Creates the schema when the database does not exist yet; an existing file is used as
            // it is.
            context.Database.EnsureCreated();
            var unitOfWork = new UnitOfWork(context);
            var signedInUser = new PrincipalDto { LoginName = "i:0#.f|membership|anna@contoso.com", DisplayName = "Anna", Email = "anna@contoso.com" };
            IFaqManager faq = new SQLFaqManager(
                new CacheManager(),
                unitOfWork,
                null, null,
                new PrincipalManager(unitOfWork, signedInUser),
                new SharepointContextFactory("https://contoso.sharepoint.com/sites/hr"));

            faq.AddOrUpdateSet(new SetDto
            {
                Title = "HR",
                IsGlobal = true,
                Categories = new List<CategoryDto>
                {
                    new CategoryDto { Title = "Leave", Questions = new List<QuestionDto> { new QuestionDto { Question = "How many days off do I have?", Answer = "25 a year.", IsTopFAQ = true } } },
                    new CategoryDto { Title = "Pay", Questions = new List<QuestionDto> { new QuestionDto { Question = "When am I paid?", Answer = "On the 25th." } } }
                }
            });
            faq.AddOrUpdateView(new ViewDto
            {
                WebpartId = "webpart-1",
                PageUrl = "/sites/hr/SitePages/Team.aspx",
                FaqSet = new SetDto
                {
                    Title = "Team",
                    Categories = new List<CategoryDto> { new CategoryDto { Title = "Rota", Questions = new List<QuestionDto> { new QuestionDto { Question = "Who is on call?", Answer = "See the rota." } } } }
                }
            });

            Console.WriteLine(JsonConvert.SerializeObject(faq.GetView("webpart-1"), Formatting.Indented));
            // GetSets(false) asks for every set, not only the global ones, as the tests check.
            Console.WriteLine(JsonConvert.SerializeObject(faq.GetSets(false), Formatting.Indented));
        }
    }
}
