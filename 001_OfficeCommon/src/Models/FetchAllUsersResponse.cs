/*
 * Lists users as public fields, each User having a user name and a full name.
 */
using System.Collections.Generic;

namespace OfficeCommon.Models
{
    public class FetchAllUsersResponse
    {
        public List<User> allUsers;
    }

    public class User
    {
        public string UserName;
        public string FullName;
    }
}
