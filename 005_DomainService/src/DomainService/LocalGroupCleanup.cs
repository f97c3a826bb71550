using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DomainService
{
    public static class LocalGroupCleanup
    {
        /// <summary>
        /// Removes members from a local group when their membership references
        /// an orphaned SID and the SID cannot be resolved/mapped anymore.
        /// </summary>
        public static List<string> RemoveOrphanedMembersFromLocalGroup(string localGroupName)
        {
            string machineName = Environment.MachineName;

            if (string.IsNullOrWhiteSpace(machineName))
                throw new ArgumentNullException(nameof(machineName));

            if (string.IsNullOrWhiteSpace(localGroupName))
                throw new ArgumentNullException(nameof(localGroupName));

            List<string> removedMembers = new List<string>();

            using (DirectoryEntry group =
                new DirectoryEntry($"WinNT://{machineName}/{localGroupName},group"))
            {
                foreach (var member in (System.Collections.IEnumerable)group.Invoke("Members"))
                {
                    using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                    {
                        // The same path is passed to Remove and reported to the caller.
                        string memberPath = memberEntry.Path;
                        if (IsSidOrphaned(memberEntry))
                        {
                            group.Invoke("Remove", memberPath);
                            removedMembers.Add(memberPath);
                        }
                    }
                }

            }

            // Empty when no member was judged orphaned.
            return removedMembers;
        }

        private static bool IsSidOrphaned(DirectoryEntry member)
        {
            SecurityIdentifier sid = null;
            try
            {
                // TryGetSid swallows its own read and parse errors and returns null, so a member
                // without a readable SID falls through to the name lookup below.
                sid = TryGetSid(member);
                if (sid != null)
                {
                    // Translate requires a valid mapping; orphaned SIDs will fail
                    _ = sid.Translate(typeof(NTAccount));
                    return false;
                }

                // If this is already a non-orphaned account name, skip it.
                string name = member.Name;
                // A member with no SID and no usable name counts as orphaned and is removed.
                if (string.IsNullOrWhiteSpace(name))
                    return true;

                NTAccount acct = new NTAccount(name);
                // Success means the name still maps to an account, so the member is kept.
                acct.Translate(typeof(SecurityIdentifier));
                return false;
            }
            catch (IdentityNotMappedException)
            {
                // SID exists but no trustee can map it -> orphaned/disabled. A name that cannot
                // be mapped (e.g. the domain controller is unreachable) proves nothing, so the
                // member is kept.
                return sid != null;
            }
            catch (COMException)
            {
                // The member cannot be read or resolved; only a member with a SID is treated as
                // orphaned
                return sid != null;

            }
            catch
            {
                // Unknown failure: be cautious, don't remove unless you want aggressive cleanup
                return false;
            }
        }

        /// <summary>
        /// Tries to derive a SID from the WinNT member path in cases where
        /// objectSid is unavailable (common with local groups and orphaned SIDs).
        /// </summary>
        private static SecurityIdentifier TryGetSid(DirectoryEntry member)
        {
            try
            {
                // Prefer explicit SID property when available.
                if (member.Properties.Contains("objectSid"))
                {
                    // A value that is not a byte array yields null here, so the path is tried
                    // next.
                    byte[] sidBytes = member.Properties["objectSid"].Value as byte[];
                    if (sidBytes != null)
                        return new SecurityIdentifier(sidBytes, 0);
                }

                // Some WinNT paths are in the form WinNT://SERVER/S-1-5-....
                // Extract the SID token if present.
                if (!string.IsNullOrWhiteSpace(member.Path))
                {
                    int idx = member.Path.IndexOf("WinNT://", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        string tail = member.Path.Substring(idx + "WinNT://".Length);
                        // Only a tail that starts directly with "S-" is parsed; any other path
                        // leaves the SID to objectSid or to the name lookup.
                        if (tail.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
                        {
                            // The first token before any '/' or ',' is taken as the SID string.
                            string sidToken = tail.Split(new[] { '/', ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            return new SecurityIdentifier(sidToken);
                        }
                    }
                }
            }
            catch
            {
                // Any parse/read error means cannot extract SID here.
            }

            return null;
        }
    }
}
