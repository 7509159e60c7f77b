/*
 * Serializable set shape that nests its categories and adds audit fields and page URLs, none of
 * which SetDao stores.
 */
using System;
using System.Collections.Generic;
using Meldevia365.BLL.Objects;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class SetDto
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public List<CategoryDto> Categories { get; set; }

        public bool IsGlobal { get; set; }

        public DateTimeOffset? Created { get; set; }

        /// <summary>
        /// Audit user ids are nullable ints, with resolved PrincipalDto objects kept beside them.
        /// </summary>
        public int? CreatedBy { get; set; }

        public DateTimeOffset? Modified { get; set; }

        public int? ModifiedBy { get; set; }

        public PrincipalDto CreatedByUser { get; set; }

        public PrincipalDto ModifiedByUser { get; set; }

        public List<string> PageUrls { get; set; }
    }
}
