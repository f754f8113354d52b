/*
 * Wraps Microsoft Graph results. The user and application classes copy selected fields out of the
 * base result's dynamic payload in their constructors, and the user collection keys users by ID.
 */
using System.Collections.Generic;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultUser : cMsGraphResultBase
    {
        public string UserPrincipalName { get; private set; } = null;
        public string EMail { get; private set; } = null;
        public string GivenName { get; private set; } = null;
        public string SurName { get; private set; } = null;
        public string JobTitle { get; private set; } = null;

        public string OfficeLocation { get; private set; } = null;

        public string PreferredLanguage { get; private set; } = null;

        public cMsGraphResultUser(cMsGraphResultBase Result) : base(Result)
        {
            // Lookup keys are the payload's camelCase property names, so each string must match
            // the source field exactly.
            UserPrincipalName = GetStringFromDynamic(Result.Result, "userPrincipalName");
            EMail = GetStringFromDynamic(Result.Result, "mail");
            GivenName = GetStringFromDynamic(Result.Result, "givenName");
            SurName = GetStringFromDynamic(Result.Result, "surname");
            JobTitle = GetStringFromDynamic(Result.Result, "jobTitle");
            OfficeLocation = GetStringFromDynamic(Result.Result, "officeLocation");
            PreferredLanguage = GetStringFromDynamic(Result.Result, "preferredLanguage");
        }

    }

    public class cMsGraphCollectionUsers : Dictionary<string,cMsGraphResultUser>
    {
        public cMsGraphCollectionUsers()
        {
        }

        /// <summary>
        /// n only sets the initial capacity, and the collection still starts empty.
        /// </summary>
        public cMsGraphCollectionUsers(int n) : base(n)
        {
        }

        public void Add(cMsGraphResultUser User)
        {
            // A duplicate ID is skipped without an error, so the first user added with that ID is
            // kept.
            if (!ContainsKey(User.ID)) Add(User.ID, User);
        }
    }

    public class cMsGraphResultApplication : cMsGraphResultBase
    {
        public string AppID { get; private set; } = null;
        public string PublisherDomain { get; private set; } = null;

        public cMsGraphResultApplication(cMsGraphResultBase Result) : base(Result)
        {
            // Each read has its own try, so if reading appId fails, AppID stays null and
            // PublisherDomain is still read.
            try { AppID = Result.Result.appId; } catch {/* Ignore if it fails..,. */}
            try { PublisherDomain = Result.Result.publisherDomain; } catch {/* Ignore if it fails..,. */}
        }


    }
}
