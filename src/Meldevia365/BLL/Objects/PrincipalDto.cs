/*
 * Serializable carrier for a Principal's fields, passed between the manager layer and its callers.
 */
using System;

namespace Meldevia365.BLL.Objects
{
    [Serializable]
    public class PrincipalDto
    {
        public int PrincipalID { get; set; }

        public int Type { get; set; }

        public string DisplayName { get; set; }

        public string LoginName { get; set; }

        public string Email { get; set; }
    }
}
