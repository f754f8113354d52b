/*
 * Builds roles from a Roles element, each role mapping to one or more membership groups looked up
 * by name. The static loader walks the Role children and keeps only roles whose constructor found
 * at least one known group. The constructor gathers group names from a Group attribute and from
 * GroupRef children, then resolves them against the membership groups passed in.
 */
using System.Collections.Generic;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.Security;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    public class cF4SDRole : cConfigNodeNamed
    {
        /// <summary>
        /// Stays null unless at least one group name resolved to a membership group.
        /// </summary>
        public List<cF4SDMembershipGroup> MembershipGroups { get; private set; } = null;

        public cF4SDRole(XmlElement XNode, cXmlParser Parser, cF4SDMembershipGroups _MembershipGroups) : base(XNode, Parser)
        {
            using (new cCodeBlock())
            {
                try
                { 
                    if (!IsValid)
                        return;

                    IsValid = false;

                    List<string> groups = new List<string>();

                    // The Group attribute comes first; GroupRef names are added after it, skipping
                    // names already collected.
                    string group = cXmlParser.GetStringFromXmlAttribute(XNode, "Group");
                    if (!string.IsNullOrEmpty(group))
                        groups.Add(group);

                    XmlNodeList groupNodes = XNode.SelectNodes("GroupRef");
                    if(groupNodes?.Count > 0)
                    {
                        Parser.EnterElement("GroupRef");
                        foreach(var node in groupNodes)
                        {
                            XmlElement xGroup = node as XmlElement;
                            if (xGroup is null) continue;

                            group = cXmlParser.GetStringFromXmlAttribute(xGroup, "Name");
                            if (!string.IsNullOrEmpty(group) && !groups.Contains(group))
                                groups.Add(group);

                            Parser.SelectElementNext();
                        }
                        
                        Parser.LeaveElement("GroupRef");
                    }

                    if(groups.Count > 0)
                    {
                        List<cF4SDMembershipGroup> mgs = new List<cF4SDMembershipGroup>();
                        foreach(var grp in groups)
                        {
                            // Names with no matching membership group are dropped without a
                            // message. For example, Group="A" with GroupRefs "A" and "B", where
                            // only B is known, gives groups [A, B] and MembershipGroups [B], and
                            // the role is valid.
                            if(_MembershipGroups.TryGetValue(grp, out var mg))
                            {
                                if(!mgs.Contains(mg))
                                    mgs.Add(mg);
                            }
                        }

                        if(mgs.Count > 0)
                        {
                            MembershipGroups = mgs;
                            IsValid = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }            
            }
        }

        /// <summary>
        /// Returns null when there is no Roles element or it has no Role child; otherwise it
        /// returns a dictionary of the valid roles, which may be empty. If an exception occurs, the
        /// roles collected so far are returned.
        /// </summary>
        public static Dictionary<string, cF4SDRole> LoadFromXml(XmlElement XNode, cXmlParser Parser, cF4SDMembershipGroups MembershipGroups)
        {
            using (new cCodeBlock())
            {
                Dictionary<string, cF4SDRole> roles = new Dictionary<string, cF4SDRole>();
                try
                {
                    XmlNode rolesNode = XNode.SelectSingleNode("Roles");
                    if (!(rolesNode is XmlElement xRoles))
                        return null;

                    Parser.EnterElement("Roles");

                    try
                    {
                        XmlNodeList roleNodes = xRoles.SelectNodes("Role");
                        // Returning here still runs the outer finally, which leaves Roles; the
                        // Role element was never entered.
                        if (!(roleNodes?.Count > 0))
                            return null;

                        try
                        {
                            Parser.EnterElement("Role");

                            foreach(var roleNode in roleNodes)
                            {
                                XmlElement xRole = roleNode as XmlElement;
                                if (xRole is null) continue;

                                cF4SDRole role = new cF4SDRole(xRole, Parser, MembershipGroups);
                                // The indexer is used, so a later role with the same name replaces
                                // an earlier one instead of throwing.
                                if (role?.IsValid == true)
                                    roles[role.Name] = role;

                                Parser.SelectElementNext();
                            }
                        }
                        finally
                        {
                            Parser?.LeaveElement("Role");
                        }
                    }
                    finally
                    {
                        Parser?.LeaveElement("Roles");
                    }
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }

                return roles;
            }
        }
    }
}
