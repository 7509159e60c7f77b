/*
 * Entity for an FAQ set: a title, a global flag, optional creation and modification stamps, and
 * the categories and views that belong to it.
 */
using System;
using System.Collections.Generic;

namespace Meldevia365.DAL.EF.DAL
{
    public class FAQ_Set
    {
        public FAQ_Set()
        {
            // Both collections start empty, so a new set can take categories and views at once.
            FAQ_Category = new HashSet<FAQ_Category>();
            FAQ_View = new HashSet<FAQ_View>();
        }

        public Guid Id { get; set; }

        public string Title { get; set; }

        public bool IsGlobal { get; set; }

        public DateTimeOffset? Created { get; set; }

        /// <summary>
        /// CreatedBy and ModifiedBy are the optional foreign keys behind CreatedByUser and
        /// ModifiedByUser.
        /// </summary>
        public int? CreatedBy { get; set; }

        public DateTimeOffset? Modified { get; set; }

        public int? ModifiedBy { get; set; }

        public virtual Principal CreatedByUser { get; set; }

        public virtual Principal ModifiedByUser { get; set; }

        public virtual ICollection<FAQ_Category> FAQ_Category { get; set; }

        public virtual ICollection<FAQ_View> FAQ_View { get; set; }
    }
}
