namespace Agilent.SA.LicenseHandler
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Agilent.SA.LicenseCommonInterfaces;
    using Agilent.SA.LicenseHandlerInterfaces;
    using Agilent.SA.LogicalLicenseInterfaces;
    using Agilent.SA.PhysicalLicenseInterfaces;

    /// <summary>
    /// Data structure that will handle all of the physical licenses found in the repositories.
    /// Repositories can be files and other sources, such as a licensing server.
    /// </summary>
    internal class PhysicalLicenseTable
    {
        #region Private members
        private char[] StemIdSeperators = new char[] { '-' };
        private LicenseReaderWriterLock _stateLock = new LicenseReaderWriterLock("PhysicalLicenseList");
        private PhysicalLicenseList _allPhysicalLicenses = new PhysicalLicenseList("All", "Master (by Key)");
        private GroupedPhysicalLicenseList _byBaseId = new GroupedPhysicalLicenseList("BaseId");
        private GroupedPhysicalLicenseList _byFeature = new GroupedPhysicalLicenseList("Feature");
        private GroupedPhysicalLicenseList _byLicenseGroup = new GroupedPhysicalLicenseList("LicenseGroup");
        private GroupedPhysicalLicenseList _byStemId = new GroupedPhysicalLicenseList("StemId");
        #endregion private members

        #region ctor
        /// <summary>
        /// The only constructor for this class.
        /// </summary>
        public PhysicalLicenseTable()
        {
        }
        #endregion ctor

        #region public members
        /// <summary>
        /// Support locking in this class.
        /// </summary>
        public LicenseReaderWriterLock StateLock { get { return _stateLock;} }

        /// <summary>
        /// Returns the license whose key matches the key given.
        /// </summary>
        /// <param name="key">The key for the license that is being search for.</param>
        /// <returns>The physical license whose key matches the given key.</returns>
        public IPhysicalLicense this[PhysicalLicenseKey key]
        {
            // The lookup runs under the read lock and returns null when nothing matches.
            get { return _stateLock.DoInReadLock(GetPhysicalLicense, key); }
        }

        /// <summary>
        /// Add a license to the table.
        /// </summary>
        /// <param name="license">The license to add.</param>
        /// <param name="replaceExisting">Indicates whether the license to add should replace any license that already exists in the table whose key matched the key on the given license.</param>
        /// <returns>The license that has been added to the table.</returns>
        public IPhysicalLicense Add(IPhysicalLicense license, bool replaceExisting)
        {
            // Adding, replacing and merging all happen under one write lock, so readers never see
            // a license in the master list without its groups.
            return _stateLock.DoInWriteLock(DoAdd, license, replaceExisting);
        }

        /// <summary>
        /// Indicates whether the given feature/version has been added to the physical license table.
        /// </summary>
        /// <param name="feature">The feature to search for.</param>
        /// <param name="version">The version search for.  If "version" is null or empty, search for any version.</param>
        /// <returns>Whether the license exists.</returns>
        public bool Contains(string feature, string version)
        {
            feature = feature.Trim();
            if (version != null)
                version = version.Trim();

            // A null, empty or whitespace version means any version of the feature.
            if (string.IsNullOrWhiteSpace(version))
            {
                return ContainsFeature(feature);
            }
            else
            {
                // The trimmed feature and version form an exact key.
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
                return Contains(key);
            }
        }

        /// <summary>
        /// Indicates whether the given key has been added to the physical license table.
        /// </summary>
        /// <param name="key">The key to search for.</param>
        /// <returns>Whether the license exists.</returns>
        public bool Contains(PhysicalLicenseKey key)
        {
            return _stateLock.DoInReadLock(DoContains, key);
        }

        /// <summary>
        /// Indicates whether the given feature has been added to the physical license table.
        /// </summary>
        /// <param name="feature">The feature to search for.</param>
        /// <returns>Whether the license exists.</returns>
        public bool ContainsFeature(string feature)
        {
            return _stateLock.DoInReadLock(DoContainsFeature, feature);
        }

        /// <summary>
        /// The number of entries in the table.
        /// </summary>
        public int Count { get { return _allPhysicalLicenses.Count; } }

        /// <summary>
        /// The keys for all the entries in the table.
        /// </summary>
        public PhysicalLicenseKey[] Keys { get { return _stateLock.DoInReadLock(DoGetKeys); } }

        /// <summary>
        /// Returns the keys that belong to a specific group name.
        /// Note that this excludes the EIPs.
        /// </summary>
        /// <param name="groupId">Indicates the group to search for.</param>
        /// <param name="groupType">The kinds of group to search.</param>
        /// <returns>The keys of the licenses in the group.</returns>
        public PhysicalLicenseKey[] GetKeys(string groupId, GroupByEnum groupType = GroupByEnum.All)
        {
            return _stateLock.DoInReadLock(DoGetKeys, groupId, groupType);
        }

        /// <summary>
        /// Removes the entry from the table that matches the given key.
        /// </summary>
        /// <param name="key">The key of the license to remove.</param>
        /// <returns>Whether the removal was successful.</returns>
        public bool Remove(PhysicalLicenseKey key)
        {
            return _stateLock.DoInWriteLock(DoRemove, key);
        }

        public bool Remove(IPhysicalLicense license)
        {
            return _stateLock.DoInWriteLock(DoRemove, license.Key);
        }

        /// <summary>
        /// Provides a list of strings that can be printed to show the licenses that are currently stored in their repositories.
        /// The "groupsToReport" controls which portion of the repositories to report.
        /// </summary>
        /// <param name="groupsToReport">The lists and groups to report. Default is the master list.</param>
        /// <returns>A list of strings to print out.</returns>
        public IEnumerable<string> Report(GroupByEnum groupsToReport = GroupByEnum.PhysicalLicense)
        {
            return _stateLock.DoInReadLock(DoReport, groupsToReport);
        }

        /// <summary>
        /// Get a list of physical licenses that belong to a certain group name.
        /// The group name can represent a package, feature, or stemId.
        /// </summary>
        /// <param name="groupId">The name of the package, feature, or stemId to search for.</param>
        /// <param name="groupType">Indicates what type of group is sought after.</param>
        /// <returns>A list of licenses.</returns>
        public IEnumerable<IPhysicalLicense> GetGroupLicenses(string groupId, GroupByEnum groupType)
        {
            return _stateLock.DoInReadLock(DoGetGroupLicenses, groupId, groupType);
        }

        /// <summary>
        /// The handler is attached only to licenses present now. Licenses added later are not
        /// subscribed. The loop changes license events, not the table, which is why a read lock is
        /// used.
        /// </summary>
        public void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _stateLock.DoInReadLock(DoSubscribeToAllPhysicalLicenses, handler);
        }

        /// <summary>
        /// This only detaches from licenses currently in the table. Licenses removed after
        /// subscribing keep the handler.
        /// </summary>
        public void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _stateLock.DoInReadLock(DoUnSubscribeFromAllPhysicalLicenses, handler);
        }

        public void SubscribeToGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler)
        {
            _stateLock.DoInWriteLock(DoSubscribeToGroup, groupId, groupType, handler);
        }

        public void UnSubscribeToGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            _stateLock.DoInReadLock(DoUnSubscribeToGroup, groupId, handler);
        }

        public override string ToString()
        {
            return string.Format("Total License Count = {0}, Feature Count = {1}, BaseId Count = {2}, LicenseGroup Count = {3}, StemId Count={4}",
                   _allPhysicalLicenses.Count, _byFeature.Count, _byBaseId.Count, _byLicenseGroup.Count, _byStemId.Count);
        }
        #endregion public members

        #region private support methods

        private string GetStemId(string feature)
        {
            // A blank feature maps to the shared empty-name stem group.
            if (string.IsNullOrWhiteSpace(feature))
                return string.Empty;

            // The stem is the text before the first '-'. Empty pieces are dropped first, so
            // "ABC-12-3" gives "ABC" and "-ABC" gives "ABC". A feature with no '-' is its own
            // stem.
            string[] split = feature.Split(StemIdSeperators, StringSplitOptions.RemoveEmptyEntries);
            return split[0];
        }

        /// <summary>
        /// Returns the physical license with the given key.
        /// </summary>
        /// <param name="key">The key for the desired license.</param>
        /// <returns>The physical license whose key matches the given value.</returns>
        IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
        {
            if (key.MatchAnyVersion && _byFeature.ContainsKey(key.Feature))
            {
                PhysicalLicenseList licList = _byFeature[key.Feature];
                if (licList.Count > 0)
                {
                    // Groups are sorted by PhysicalLicenseKey, so an any-version lookup returns
                    // whichever entry sorts last for the feature. The feature name is used exactly
                    // as held in the key, while group names are stored upper-cased.
                    return licList.Values.ElementAt(licList.Count - 1);
                }
            }

            // Reached for exact keys, and also for any-version keys whose feature group is missing
            // or empty.
            if (_allPhysicalLicenses.ContainsKey(key))
                return _allPhysicalLicenses[key];

            return null;
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Adds a license to the repository table.
        /// </summary>
        /// <param name="license">The license to add.</param>
        /// <param name="replaceExisting">Determines whether an existing license with the same key is to be replaced with the given license.</param>
        /// <returns>The license held in the table for the key.</returns>
        IPhysicalLicense DoAdd(IPhysicalLicense license, bool replaceExisting)
        {
            PhysicalLicenseKey key = license.Key;
            // When the write lock is not held, the table is left unchanged, but the caller still
            // gets back its own license as if it had been added.
            if (!_stateLock.VerifyWriteLockHeld("Adding physical license " + key.ToString()))
                return license;

            string eventMsg = null;
            if (_allPhysicalLicenses.ContainsKey(key))
            {
                IPhysicalLicense existing = _allPhysicalLicenses[key];
                if (replaceExisting)
                {
                    // Replacing removes the old entry from the master list and from every group
                    // first, so each group fires Removed and then, below, Added. Doing this in the
                    // other order would make AddToGroup see the key still present, skip the add
                    // and fire nothing. DoRemove finds the write lock already held here, so its
                    // lock check passes.
                    DoRemove(key);
                    // Merging runs from the old license into the new one, so definition data held
                    // only by the old license carries over. The new license is the one stored.
                    bool merged = license.MergeDefinition(existing);
                    eventMsg = string.Format("Replaced{0} PhysicalLicense[{1}]: {2}", merged ? " and updated" : "", key, license.StateSummary);
                }
                else
                {
                    // When not replacing, the direction is reversed: the stored license absorbs
                    // the new one and stays in the table. Groups are not touched and no Changed
                    // event fires, even when the merge updates the stored license.
                    bool merged = existing.MergeDefinition(license);
                    eventMsg = string.Format("{0} pre-existing PhysicalLicense[{1}]: {2}", merged ? "Updated" : "Keeping", key, license.StateSummary);
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, eventMsg, LicenseHandler.DebugSwitch.DisplayName);
                    return existing;
                }
            }
            else
            {
                eventMsg = string.Format("Added PhysicalLicense[{0}]: {1}", key, license.StateSummary);
            }

            // Add license to table
            _allPhysicalLicenses.Add(key, license);
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, eventMsg, LicenseHandler.DebugSwitch.DisplayName);

            // Add license to groups
            List<string> groups = new List<string>();
            _byBaseId.AddToGroup(license.TemplateData.BaseId, key, license, groups);
            _byFeature.AddToGroup(license.Feature, key, license, groups);
            _byLicenseGroup.AddToGroup(license.TemplateData.LicenseGroupId, key, license, groups);
            _byStemId.AddToGroup(GetStemId(license.Feature), key, license, groups);

            if(LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine(string.Format("Added {0} to {1}", key, string.Join(", ",groups)), LicenseHandler.DebugSwitch.DisplayName);
            return license;
        }

        bool DoContains(PhysicalLicenseKey key)
        {
            if (!_stateLock.VerifyReadLockHeld("Contains key"))
                return false;

            // An any-version key is answered by checking whether the feature group exists.
            if (key.MatchAnyVersion)
            {
                return DoContainsFeature(key.Feature);
            }

            return _allPhysicalLicenses.ContainsKey(key);
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Indicates whether a feature is contained in the repository table.
        /// </summary>
        /// <param name="feature">The feature to search for.</param>
        /// <returns>Whether the feature exists.</returns>
        bool DoContainsFeature(string feature)
        {
            if (!_stateLock.VerifyReadLockHeld("Contains feature"))
                return false;

            // Group names are stored upper-cased by AddToGroup, so the feature must be upper-cased
            // to match.
            return _byFeature.ContainsKey(feature.ToUpperInvariant());
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Gets all the keys in the repository table
        /// </summary>
        /// <returns>A list of keys.</returns>
        PhysicalLicenseKey[] DoGetKeys()
        {
            // The keys are copied into an array so the caller can use them after the read lock is
            // released.
            PhysicalLicenseKey[] keys = new PhysicalLicenseKey[_allPhysicalLicenses.Count];
            if (_allPhysicalLicenses.Count > 0)
            {
                _allPhysicalLicenses.Keys.CopyTo(keys, 0);
            }
            return keys;
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Gets all the keys for the group requested.
        /// </summary>
        /// <param name="groupId">The group to search for.</param>
        /// <param name="groupType">The kinds of group to search.</param>
        /// <returns>The keys of the licenses in the group.</returns>
        PhysicalLicenseKey[] DoGetKeys(string groupId, GroupByEnum groupType)
        {
            groupId = groupId.Trim().ToUpperInvariant();
            PhysicalLicenseList licList = null;

            // Only the first kind whose group exists is used, checked in the order LicenseGroup,
            // BaseId, Feature, StemId. Keys from several kinds are never combined.
            if (groupType.IsSet(GroupByEnum.LicenseGroup) && _byLicenseGroup.ContainsKey(groupId))
            {
                licList = _byLicenseGroup[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.BaseId) && _byBaseId.ContainsKey(groupId))
            {
                licList = _byBaseId[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.Feature) && _byFeature.ContainsKey(groupId))
            {
                licList = _byFeature[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.StemId) && _byStemId.ContainsKey(groupId))
            {
                licList = _byStemId[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.StartsWith))
            {
                foreach (string feature in _byFeature.Keys)
                {
                    if (feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (licList == null)
                        {
                            // The combined list is built only on the first match, so when nothing
                            // matches the method falls through to the empty result.
                            licList = new PhysicalLicenseList(groupId, string.Format("StartsWith<{0}>", groupId));
                        }

                        foreach (KeyValuePair<PhysicalLicenseKey, IPhysicalLicense> entry in _byFeature[feature])
                        {
                            licList.Add(entry.Key, entry.Value);
                        }
                    }
                }
            }

            if (licList == null)
            {
                // An unknown group gives an empty array, never null.
                return new PhysicalLicenseKey[0];
            }

            PhysicalLicenseKey[] keys = new PhysicalLicenseKey[licList.Count];
            if (licList.Count > 0)
            {
                licList.Keys.CopyTo(keys, 0);

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                    Trace.WriteLine(string.Format("Searching groups {0} for {1}: found {2} licenses in {3}",
                            groupType, groupId, licList.Count, licList.Name), LicenseHandler.DebugSwitch.DisplayName);
            }

            return keys;
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Removes an entry from the table whose key matches the given key.
        /// </summary>
        /// <param name="key">The key of the license to remove.</param>
        /// <returns>Whether the matching license was removed during the execution of this method.</returns>
        bool DoRemove(PhysicalLicenseKey key)
        {
            if (!_stateLock.VerifyWriteLockHeld("Removing physical license " + key.ToString()))
                return false;

            // Removing an absent key leaves everything unchanged and raises no events.
            if (!_allPhysicalLicenses.ContainsKey(key))
                return false;

            IPhysicalLicense license = _allPhysicalLicenses[key];
            // The license is read before removal because its feature, base id and group id are
            // needed to find the groups it belongs to.
            _allPhysicalLicenses.Remove(key);

            List<string> groups = new List<string>();
            // Remove license from groups
            bool result = false;
            // |= is used so that every group is visited even after one removal succeeds. The
            // result is true if any group dropped the key. The license has already left the master
            // list regardless of the result.
            result |= _byBaseId.RemoveFromGroup(license.TemplateData.BaseId, key, groups);
            result |= _byFeature.RemoveFromGroup(license.Feature, key, groups);
            result |= _byLicenseGroup.RemoveFromGroup(license.TemplateData.LicenseGroupId, key, groups);
            result |= _byStemId.RemoveFromGroup(GetStemId(license.Feature), key, groups);

            if (LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine(string.Format("Remove({0}) from {1}", key, string.Join(", ", groups)), LicenseHandler.DebugSwitch.DisplayName);

            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo
                    , string.Format("Remove PhysicalLicense[{0}]: {1}", key, license.StateSummary)
                    , LicenseHandler.DebugSwitch.DisplayName);

            return result;
        }

        void DoSubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            foreach (IPhysicalLicense license in _allPhysicalLicenses.Values)
           {
                license.Changed += handler;
            }
        }

        void DoUnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            foreach (IPhysicalLicense license in _allPhysicalLicenses.Values)
            {
                license.Changed -= handler;
            }
        }

        void DoSubscribeToGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler)
        {
            // Each requested kind gets the handler, and a missing group of that kind is created.
            // foundIn therefore lists the kinds requested, not the kinds where licenses were
            // found.
            groupId = groupId.Trim().ToUpperInvariant();
            List<string> groupNames = new List<string>();
            GroupByEnum foundIn = GroupByEnum.Null;

            if (groupType.IsSet(GroupByEnum.LicenseGroup))
            {
                DoSubscribeToGroup(_byLicenseGroup, groupId, handler, groupNames);
                foundIn |= GroupByEnum.LicenseGroup;
            }

            if (groupType.IsSet(GroupByEnum.BaseId))
            {
                DoSubscribeToGroup(_byBaseId, groupId, handler, groupNames);
                foundIn |= GroupByEnum.BaseId;
            }

            if (groupType.IsSet(GroupByEnum.Feature))
            {
                DoSubscribeToGroup(_byFeature, groupId, handler, groupNames);
                foundIn |= GroupByEnum.Feature;
            }

            if (groupType.IsSet(GroupByEnum.StemId))
            {
                DoSubscribeToGroup(_byStemId, groupId, handler, groupNames);
                foundIn |= GroupByEnum.StemId;
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                object target = handler.Target;
                ILogicalLicenseId logLic = target as ILogicalLicenseId;
                string feature = logLic == null ? target.GetType().Name : logLic.Feature;
                StringBuilder eventMsg = new StringBuilder();
                eventMsg.AppendFormat("{0} subscribed to {1}", feature, groupId);
                eventMsg.AppendFormat(" in group{0}: {1}", foundIn.CountValues() == 1 ? "" : "s", foundIn);
                // groupNames holds the name of every group the handler was attached to, whether it
                // already existed or was just created.
                if (groupNames.Count > 0)
                {
                    eventMsg.AppendFormat("; added group{0}: {1}", groupNames.Count == 1 ? "" : "s", string.Join(", ", groupNames));
                }

                Trace.WriteLine(eventMsg.ToString(), LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        private void DoSubscribeToGroup(GroupedPhysicalLicenseList groupList, string groupId, PhysicalLicenseGroupChangedDelegate handler, List<string> groupNames)
        {
            groupId = groupId.Trim().ToUpperInvariant();

            // If group doesn't exist, add new empty entry with null license
            if (!groupList.ContainsKey(groupId))
            {
                // Subscribing to a group that does not exist yet creates it empty, with no
                // license. Later licenses for that id join this same list and raise Added for the
                // subscriber. Placeholder groups count toward the group totals and appear in
                // reports.
                groupList.AddToGroup(groupId, null, null, groupNames);
            }

            groupList[groupId].Changed += handler;
        }

        /// <summary>
        /// The handler is removed from any kind holding a group with this id, because the caller
        /// does not pass the kind. Empty groups created by subscribing are left in place.
        /// </summary>
        void DoUnSubscribeToGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            groupId = groupId.Trim().ToUpperInvariant();

            GroupByEnum foundIn = GroupByEnum.Null;

            if (DoUnSubscribeToGroup(_byLicenseGroup, groupId, handler))
            {
                foundIn |= GroupByEnum.LicenseGroup;
            }

            if (DoUnSubscribeToGroup(_byBaseId, groupId, handler))
            {
                foundIn |= GroupByEnum.BaseId;
            }

            if (DoUnSubscribeToGroup(_byFeature, groupId, handler))
            {
                foundIn |= GroupByEnum.Feature;
            }

            if (DoUnSubscribeToGroup(_byStemId, groupId, handler))
            {
                foundIn |= GroupByEnum.StemId;
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                object target = handler.Target;
                ILogicalLicenseId logLic = target as ILogicalLicenseId;
                string feature = logLic == null ? target.GetType().Name : logLic.Feature;
                StringBuilder eventMsg = new StringBuilder();
                eventMsg.AppendFormat("{0} unsubscribed from {1}", feature, groupId);
                eventMsg.AppendFormat(" in group{0}: {1}", foundIn.CountValues() == 1 ? "" : "s", foundIn);
                Trace.WriteLine(eventMsg.ToString(), LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        bool DoUnSubscribeToGroup(GroupedPhysicalLicenseList groupList, string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            groupId = groupId.Trim().ToUpperInvariant();

            // The return value means the group exists, not that the handler had been attached to
            // it.
            if (!groupList.ContainsKey(groupId))
                return false;

            groupList[groupId].Changed -= handler;
            return true;
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Reports the contents of the requested lists and groups.
        /// </summary>
        /// <param name="groupsToReport">The lists and groups to report.</param>
        /// <returns>A list of strings to print out.</returns>
        IEnumerable<string> DoReport(GroupByEnum groupsToReport)
        {
            List<string> reportEntries = new List<string>();
            if (!_stateLock.VerifyReadLockHeld("Report master feature list"))
                return reportEntries;

            // The count line is always the first entry, even when no sections are requested. That
            // is why the checks below compare against 1.
            reportEntries.Add("Total Physical License Count = " + Count.ToString());
            if (groupsToReport.IsSet(GroupByEnum.PhysicalLicense))
            {
                reportEntries.Add("=================================");
                reportEntries.AddRange(_allPhysicalLicenses.ReportEntries());
            }

            if (groupsToReport.IsSet(GroupByEnum.Feature))
            {
                // A blank line separates sections, but only once something follows the header
                // line.
                if (reportEntries.Count > 1) reportEntries.Add(string.Empty);
                reportEntries.Add("=================================");
                reportEntries.AddRange(_byFeature.ReportGroups());
            }

            if (groupsToReport.IsSet(GroupByEnum.BaseId))
            {
                if (reportEntries.Count > 1) reportEntries.Add(string.Empty);
                reportEntries.Add("=================================");
                reportEntries.AddRange(_byBaseId.ReportGroups());
            }

            if (groupsToReport.IsSet(GroupByEnum.LicenseGroup))
            {
                if (reportEntries.Count > 1) reportEntries.Add(string.Empty);
                reportEntries.Add("=================================");
                reportEntries.AddRange(_byLicenseGroup.ReportGroups());
            }

            if (groupsToReport.IsSet(GroupByEnum.StemId))
            {
                if (reportEntries.Count > 1) reportEntries.Add(string.Empty);
                reportEntries.Add("=================================");
                reportEntries.AddRange(_byStemId.ReportGroups());
            }

            // The closing rule is added only if at least one section was written.
            if (reportEntries.Count > 1)
            {
                reportEntries.Add(string.Empty);
                reportEntries.Add("=================================");
            }

            return reportEntries;
        }

        /// <summary>
        /// Executes a request that had been requested in a lock.
        /// Gets all the physical licenses for the group the user requested.
        /// </summary>
        /// <param name="groupId">What feature or package is requested.</param>
        /// <param name="groupType">Which single kind of group is requested.</param>
        /// <returns>A list of licenses.</returns>
        IEnumerable<IPhysicalLicense> DoGetGroupLicenses(string groupId, GroupByEnum groupType)
        {
            groupId = groupId.Trim().ToUpperInvariant();

            List<IPhysicalLicense> licList = new List<IPhysicalLicense>();
            // When the read lock is not held, the result is an empty list, which looks the same as
            // a group with no licenses.
            if (!_stateLock.VerifyReadLockHeld(""))
                return licList;

            // Exactly one flag must be given. Null, All and any combination produce a warning and
            // an empty list, not an exception.
            switch (groupType)
            {
                case GroupByEnum.Null: // likely an error
                    LicenseHandler.AssertWarning(GetType().Name + " get group licenses", false,
                               string.Format("Must specify a single group of licenses to get. {0} specifies no groups. Please correct code!"
                                        , groupType));
                    break;
                case GroupByEnum.All: // likely an error
                    LicenseHandler.AssertWarning(GetType().Name + " get group licenses", false,
                               string.Format("Must specify a single group of licenses to get. {0} specifies multipe groups. Please correct code!"
                                        , groupType));
                    break;

                case GroupByEnum.BaseId:
                    if (_byBaseId.ContainsKey(groupId))
                    {
                        licList.AddRange(_byBaseId[groupId].Values);
                    }
                    break;

                case GroupByEnum.Feature:
                    if (_byFeature.ContainsKey(groupId))
                    {
                        licList.AddRange(_byFeature[groupId].Values);
                    }
                    break;

                // This case ignores groupId and returns every license in the table.
                case GroupByEnum.PhysicalLicense:
                    licList.AddRange(_allPhysicalLicenses.Values);
                    break;

                case GroupByEnum.LicenseGroup:
                    if (_byLicenseGroup.ContainsKey(groupId))
                    {
                        licList.AddRange(_byLicenseGroup[groupId].Values);
                    }
                    break;

                case GroupByEnum.StemId:
                    if (_byStemId.ContainsKey(groupId))
                    {
                        licList.AddRange(_byStemId[groupId].Values);
                    }
                    break;

                // This matches feature names by prefix, ignoring case. An empty groupId returns
                // every license grouped under a feature.
                case GroupByEnum.StartsWith:
                {
                    foreach (string feature in _byFeature.Keys)
                    {
                        if (feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            licList.AddRange(_byFeature[feature].Values);
                        }
                    }
                }
                break;

                default:
                    if (groupType.AreAnySet(GroupByEnum.PhysicalLicense | GroupByEnum.BaseId | GroupByEnum.Feature
                                            | GroupByEnum.LicenseGroup | GroupByEnum.StemId | GroupByEnum.StartsWith))
                    {
                        LicenseHandler.AssertWarning(GetType().Name + " get group licenses", false,
                                   string.Format("Must specify a single group of licenses to get. {0} specifies multipe groups. Please correct code!"
                                            , groupType));
                    }
                    else
                    {
                        LicenseHandler.AssertWarning(GetType().Name + " get group licenses", false,
                                   string.Format("Unknown group of licenses {0}. Please correct code!"
                                            , groupType));
                    }
                    break;
            }

            return licList;
        }

        #endregion private support methods

        #region internal triggers

        /// <summary>
        /// Used to ensure that the statelock for this class is destroyed on shutdown of the static framework.
        /// </summary>
        public void UnregisterStateLock()
        {
            // After this the lock is no longer registered with the framework, so the table should
            // not be used afterwards.
            _stateLock.Unregister();
        }
        #endregion internal triggers

        /// <summary>
        /// A list of physical licenses sorted by key.
        /// </summary>
        class PhysicalLicenseList : SortedDictionary<PhysicalLicenseKey, IPhysicalLicense>
        {
            /// <summary>
            /// Key is the group id handed to Changed handlers. Name is only used for trace and
            /// report text.
            /// </summary>
            public PhysicalLicenseList(string key, string debugName)
            {
                Key = key;
                Name = debugName;
            }

            public string Name { get; private set; }

            public string Key { get; private set; }

            public override string ToString()
            {
                return Name + ": " + base.ToString();
            }

            public event PhysicalLicenseGroupChangedDelegate Changed;

            /// <summary>
            /// The header ends with ':' only when entries follow, and each license is indented by
            /// two spaces. Entries are listed in key order.
            /// </summary>
            internal IEnumerable<string> ReportEntries()
            {
                var entries = new List<string>();
                entries.Add(string.Format("{0}, Count={1}{2}", Name, Count, Count > 0 ? ":" : ""));
                foreach (KeyValuePair<PhysicalLicenseKey, IPhysicalLicense> kvp in this)
                {
                    entries.Add("  " + kvp.Value.StateSummary);
                }

                return entries;
            }

            /// <summary>
            /// Notifies any watchers of this list that a change has occured in the list.
            /// </summary>
            internal void FireChanged(PhysicalLicenseKey licKey, IPhysicalLicense license, PhysicalLicenseEventType eventType)
            {
                // The task is started only when the list has at least one subscriber at the moment
                // of the change.
                if (Changed != null)
                {
                    // Handlers run on a thread-pool task, so they run after the table's lock has
                    // been released. Events from one Add or Remove may arrive in any order. An
                    // exception from a handler is reported as a warning and never reaches the code
                    // that changed the table.
                    Task.Factory.StartNew(
                        () =>
                        {
                            try
                            {
                                Changed(Key, licKey, license, eventType);
                            }
                            catch (Exception ex)
                            {
                                LicenseHandler.ReportException(ex, string.Format("License Key={0}, Event Type={1}", licKey, eventType), EventLogEntryType.Warning);
                            }
                        }
                    );
                }
            }
        }// PhysicalLicenseList

        /// <summary>
        /// Defines lists of physical licenses grouped by a common value.
        /// </summary>
        class GroupedPhysicalLicenseList : SortedDictionary<string, PhysicalLicenseList>
        {
            public GroupedPhysicalLicenseList(string listName)
            {
                Name = listName;
            }

            public string Name { get; private set; }


            public override string ToString()
            {
                return Name + ": " + base.ToString();
            }

            public void AddToGroup(string groupId, PhysicalLicenseKey key, IPhysicalLicense license, List<string> groupNames)
            {
                // Null, empty and all-whitespace ids all share the group with an empty name. Other
                // ids are trimmed and upper-cased, so lookups must normalise the same way.
                if (string.IsNullOrWhiteSpace(groupId)) 
                    groupId = string.Empty;
                else
                    groupId = groupId.Trim().ToUpperInvariant();

                PhysicalLicenseList item = null;
                bool licenseAdded = false;
                if (ContainsKey(groupId))
                {
                    item = this[groupId];
                }
                else
                {
                    item = new PhysicalLicenseList(groupId, string.Format("{0}[{1}]", Name, groupId));
                    Add(groupId, item);
                }

                groupNames.Add(item.Name);

                // A placeholder group is still created and named in groupNames, but no entry is
                // stored and no event fires.
                if (key == null || license == null)  // allow add of null entry
                    return;

                // A key already present in the group is neither replaced nor announced again.
                if (!item.ContainsKey(key))
                {
                    item.Add(key, license);
                    licenseAdded = true;
                }

                if (licenseAdded)
                {
                    item.FireChanged(key, license, PhysicalLicenseEventType.Added);
                }
            }

            /// <summary>
            /// The group id goes through the same trim and upper-casing as in AddToGroup, and a null
            /// id names the empty group, so a removal finds the group the license was added to.
            /// </summary>
            public bool RemoveFromGroup(string groupId, PhysicalLicenseKey key, List<string> groupNameResults)
            {
                groupId = (groupId ?? string.Empty).Trim().ToUpperInvariant();

                if (!ContainsKey(groupId))
                    return false;

                PhysicalLicenseList item = this[groupId];

                if (!item.ContainsKey(key))
                    return false;

                IPhysicalLicense license = item[key];

                bool result = item.Remove(key);
                if (result)
                {
                    item.FireChanged(key, license, PhysicalLicenseEventType.Removed);
                }

                // A group that lacks the key is not named in groupNameResults.
                groupNameResults.Add(string.Format("{0} {1}", item.Name, result ? "succeeded" : "failed"));

                return result;
            }

            /// <summary>
            /// Lists the entries of every group.
            /// </summary>
            /// <returns>A list of strings to print out.</returns>
            public IEnumerable<string> ReportGroups()
            {
                List<string> licReports = new List<string>();
                licReports.Add(string.Format("{0} Groups, Count={1}:", Name, Count));
                foreach (var lic in this)
                {
                    foreach (string report in lic.Value.ReportEntries())
                    {
                        licReports.Add("  " + report);
                    }
                }
                return licReports;
            }
        } // GroupedPhysicalLicenseList
    }//End class PhysicalLicenseTable
}//End namespace
