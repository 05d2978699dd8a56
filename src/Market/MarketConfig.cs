/*
 * Keeps the user's workbench layout of feature ids: which features are added, the top-level
 * display order, and named groups that hold several features behind one order slot. State is
 * loaded lazily from a JSON file on first access under one shared lock, through first-run seeding,
 * migration of older files, or normalization against the set of known feature ids. Each public
 * reader returns copies, and each mutator changes the in-memory lists and then rewrites the whole
 * file. Group operations return a dictionary with an "ok" flag and an optional "msg" carrying an
 * error text or a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

using NorleRix.Features;
using NorleRix.License;

namespace NorleRix.Market
{
    internal static class MarketConfig
    {
        private static string ConfigPath
        {
            get
            {
                // An environment variable, when set and non-empty, overrides the per-user default
                // location under the roaming application data folder.
                string env = Environment.GetEnvironmentVariable("TABLEGIS_MARKET_CONFIG");
                if (!string.IsNullOrEmpty(env)) return env;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS");
                return Path.Combine(dir, "excel_market.json");
            }
        }

        /// <summary>
        /// A group shown as one entry in the order; Items keeps its members in display order.
        /// </summary>
        internal class GroupInfo
        {
            public string Id;
            public string Name;
            public List<string> Items = new List<string>();
        }

        /// <summary>
        /// Guards every static list below. The private helpers assume the caller already holds it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// A null _added means "not loaded yet". EnsureLoadedNoLock uses that as its only load
        /// flag.
        /// </summary>
        private static List<string> _added = null;
        /// <summary>
        /// Top-level entries: either a plain feature id or "g:" followed by a group id. Ids inside
        /// a group do not appear here on their own.
        /// </summary>
        private static List<string> _order = null;
        private static List<GroupInfo> _groups = null;

        /// <summary>
        /// Ids that migration strips from an older added list and that DefaultAdded never returns.
        /// </summary>
        internal static readonly HashSet<string> SystemIds = new HashSet<string> { "btnUpdate", "btnContactFeedback" };

        /// <summary>
        /// Builds and caches the union of catalog ids and dynamically loaded feature ids. Not
        /// locked itself, so it relies on its caller holding _lock.
        /// </summary>
        private static HashSet<string> Known()
        {
            if (_known != null) return _known;
            var all = new HashSet<string>();
            foreach (var it in MarketCatalog.Items)
                if (!string.IsNullOrEmpty(it.Id)) all.Add(it.Id);
            // A failure in the dynamic loader is swallowed, so the catalog ids alone still form
            // the known set.
            try
            {
                foreach (var t in DynFeatureLoader.Items())
                    if (t != null && !string.IsNullOrEmpty(t.Id)) all.Add(t.Id);
            }
            catch { }
            _known = all;
            return all;
        }

        private static HashSet<string> _known = null;
        /// <summary>
        /// Dropping the cache makes the next Normalize rebuild the known set, for example after
        /// dynamic features change.
        /// </summary>
        internal static void InvalidateKnown() { lock (_lock) _known = null; }

        /// <summary>
        /// Limits how many groups GroupCreate will make. GroupAddItem's per-group member limit is a
        /// separate literal 8.
        /// </summary>
        internal const int MaxGroups = 8;

        // First-run: pre-built groups (auto group only on first boot)
        private static readonly string[][] FirstRunGroups = new string[][]
        {
            new[] { "wsKmlJump", "谷歌跳转", "btnGoogleOpen", "btnSectorKML", "btnCoverageCircleKml" },
            new[] { "wsAowei", "奥维跳转", "btnAoweiPoint", "btnAoweiSector", "btnAoweiCircle", "btnAoweiSettings", "btnAoweiClear", "btnAoweiOmap" },
            new[] { "wsQgis", "QGIS跳转", "btnQgisPoint", "btnQgisClear", "btnQgisSettings" },
        };

        /// <summary>
        /// Seeding takes at most the first 10 ids of this pool that are not already inside a
        /// first-run group.
        /// </summary>
        internal static readonly string[] FirstRunTopPool = new[]
        {
            "btnBatchKml", "btnElevation", "distance_cell",
            "btnAzimuthCompass", "btnGeoTools", "btnTelecomTools", "btnAoiTools",
            "btnUniqueValue", "btnGpsToGaode", "btnDecToDms",
            "btnConvertToNumber", "btnTrimWhitespace", "btnStr2LonLat",
        };

        // ---- read-only view ----
        internal static void GetView(out List<string> added, out List<string> order, out List<GroupInfo> groups)
        {
            // The group copies are deep, so callers can edit the returned lists and GroupInfo
            // objects without touching the stored state.
            lock (_lock)
            {
                EnsureLoadedNoLock();
                added = new List<string>(_added);
                order = new List<string>(_order);
                groups = new List<GroupInfo>();
                foreach (var g in _groups) groups.Add(new GroupInfo { Id = g.Id, Name = g.Name, Items = new List<string>(g.Items) });
            }
        }

        /// <summary>
        /// Each of these accessors triggers the lazy load and returns either a copy or a scalar,
        /// never the live list.
        /// </summary>
        internal static List<string> Added { get { lock (_lock) { EnsureLoadedNoLock(); return new List<string>(_added); } } }
        internal static int GroupCount { get { lock (_lock) { EnsureLoadedNoLock(); return _groups.Count; } } }
        internal static bool IsAdded(string id) { lock (_lock) { EnsureLoadedNoLock(); return _added.Contains(id); } }
        internal static bool InGroup(string id) { lock (_lock) { EnsureLoadedNoLock(); foreach (var g in _groups) if (g.Items.Contains(id)) return true; return false; } }

        /// <summary>
        /// The index is 1-based and counts only group tokens in _order, so it follows display
        /// position rather than position in _groups. For order [a, g:g2, b, g:g1], index 1 is g2
        /// and index 2 is g1.
        /// </summary>
        private static GroupInfo GroupAt(int index1)
        {
            int n = 0;
            foreach (var t in _order)
            {
                if (t.StartsWith("g:"))
                {
                    n++;
                    if (n == index1) return GroupById(t.Substring(2));
                }
            }
            return null;
        }
        internal static string GroupNameAt(int index1) { lock (_lock) { EnsureLoadedNoLock(); var g = GroupAt(index1); return g != null ? g.Name : null; } }
        internal static List<string> GroupItemsAt(int index1) { lock (_lock) { EnsureLoadedNoLock(); var g = GroupAt(index1); return g != null ? new List<string>(g.Items) : null; } }

        // ---- single-function surface ----
        internal static void Add(string id)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                // Adding an id that is already present does nothing and reports no telemetry
                // event.
                if (_added.Contains(id)) return;
                _order.Add(id);
                _added.Add(id);
                // Putting the id into an existing known-set cache keeps a later Normalize from
                // discarding it.
                if (_known != null) _known.Add(id);
                Save();
            }
            // Reported after the lock is released, so telemetry work never holds up other callers.
            TelemetryReporter.ReportEvent("market_add");
        }

        /// <summary>
        /// Moves any top-level token, either a plain id or "g:" plus a group id. The target index
        /// is clamped to [0, Count-1]: with 4 entries, index 9 becomes 3.
        /// </summary>
        internal static void MoveEntry(string token, int index)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                int pos = _order.IndexOf(token);
                if (pos < 0) return;
                if (index < 0) index = 0;
                if (index > _order.Count - 1) index = _order.Count - 1;
                // No save happens when the clamped index equals the current position.
                if (index == pos) return;
                // Removal comes before insertion, so the index refers to positions in the list
                // after the token is taken out.
                _order.RemoveAt(pos);
                _order.Insert(index, token);
                Save();
            }
        }

        internal static void Remove(string id)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                // Ids that are not in _added are ignored entirely.
                if (!_added.Remove(id)) return;
                _order.Remove(id);
                // The id is stripped from every group. Any group left empty is dropped, and its
                // "g:" token is removed from the order too.
                var remaining = new List<GroupInfo>();
                foreach (var g in _groups)
                {
                    g.Items.Remove(id);
                    if (g.Items.Count > 0) remaining.Add(g);
                    else _order.Remove("g:" + g.Id); // dissolve
                }
                _groups = remaining;
                Save();
            }
            TelemetryReporter.ReportEvent("market_remove");
        }

        /// <summary>
        /// Unlike MoveEntry, it only moves plain top-level ids. It saves even when the position
        /// does not change.
        /// </summary>
        internal static void MoveTo(string id, int index)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                string tok = null;
                foreach (var t in _order)
                {
                    // The scan stops at the first match. Reaching a group that contains the id
                    // first means the id lives inside a group, and then nothing moves.
                    if (t == id) { tok = t; break; }
                    if (t.StartsWith("g:"))
                    {
                        var g = GroupById(t.Substring(2));
                        if (g != null && g.Items.Contains(id)) return; // inside group, single move no-op
                    }
                }
                if (tok == null) return;
                int from = _order.IndexOf(tok);
                if (index < 0) index = 0;
                if (index > _order.Count - 1) index = _order.Count - 1;
                _order.RemoveAt(from);
                _order.Insert(index, tok);
                Save();
            }
        }

        // ---- group surface ----
        internal static Dictionary<string, object> GroupCreate(string targetId, string sourceId)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                // Both ids must be current top-level tokens. A feature that is already inside a
                // group is not in _order, so it fails here.
                int tIdx = _order.IndexOf(targetId), sIdx = _order.IndexOf(sourceId);
                if (tIdx < 0 || sIdx < 0 || targetId == sourceId) return Fail("这两个功能没法合并成分组");
                if (_groups.Count >= MaxGroups) return Fail("最多支持 " + MaxGroups + " 个分组");
                // The default name numbers by group count. After one group is ungrouped, a new
                // "分组N" can repeat an existing name even though the id is unique.
                var gid = NextGroupId();
                var g = new GroupInfo { Id = gid, Name = "分组" + (_groups.Count + 1) };
                g.Items.Add(targetId); g.Items.Add(sourceId);
                _groups.Add(g);
                // The new group takes the target's slot and the source's own slot is removed. For
                // order [a, b, c] with target a and source c, the result is [g:gN, b].
                _order[tIdx] = "g:" + gid;        // group replaces target token
                _order.Remove(sourceId);          // remove moved source
                Save();
                return new Dictionary<string, object> { { "ok", true }, { "msg", gid } };
            }
        }

        internal static Dictionary<string, object> GroupAddItem(string groupId, string itemId)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                var g = GroupById(groupId);
                if (g == null) return Fail("分组不存在");
                // Only features already on the workbench can join a group.
                if (!_added.Contains(itemId)) return Fail("功能不在工作台里");
                // Adding an existing member succeeds without a save.
                if (g.Items.Contains(itemId)) return OkDict();
                if (g.Items.Count >= 8) return Fail("一个分组最多 8 个功能，可以再建一个分组");
                // The item leaves the top-level order and every other group, so it belongs to at
                // most this one group afterwards.
                _order.Remove(itemId);
                foreach (var other in _groups) if (other.Id != groupId) other.Items.Remove(itemId);
                g.Items.Add(itemId);
                // A donor group that was left empty is removed together with its order token.
                CleanupEmptyGroups();
                Save();
                return OkDict();
            }
        }

        internal static Dictionary<string, object> GroupRename(string groupId, string name)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                var g = GroupById(groupId);
                if (g == null) return Fail("分组不存在");
                // A null name becomes an empty string. The trimmed name is cut to 16 characters,
                // and an empty result keeps the old name while still saving.
                string n = (name ?? "").Trim();
                if (n.Length > 16) n = n.Substring(0, 16);
                if (n.Length > 0) g.Name = n;
                Save();
                // The name actually stored goes back in "msg", which may differ from the name that
                // was requested.
                return new Dictionary<string, object> { { "ok", true }, { "msg", g.Name } };
            }
        }

        internal static Dictionary<string, object> GroupUngroup(string groupId)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                var g = GroupById(groupId);
                if (g == null) return Fail("解散分组失败");
                int gi = _order.IndexOf("g:" + groupId);
                _groups.Remove(g);
                // Members are spliced back in where the group token stood, keeping their group
                // order. For [a, g:g1, b] with g1 = [x, y], the result is [a, x, y, b]. If the
                // token is missing, the members are appended at the end.
                if (gi >= 0) { _order.RemoveAt(gi); _order.InsertRange(gi, g.Items); }
                else _order.AddRange(g.Items);
                Save();
                return OkDict();
            }
        }

        internal static Dictionary<string, object> GroupRemoveItem(string groupId, string itemId)
        {
            lock (_lock)
            {
                EnsureLoadedNoLock();
                var g = GroupById(groupId);
                // Fails both when the group is missing and when the item is not a member.
                if (g == null || !g.Items.Remove(itemId)) return Fail("移出分组失败");
                int gi = _order.IndexOf("g:" + groupId);
                // The freed item goes right after the group token. Removing x from g1 = [x, y] in
                // [a, g:g1, b] gives [a, g:g1, x, b].
                if (gi >= 0) _order.Insert(gi + 1, itemId); else _order.Add(itemId);
                // Removing the last member dissolves the group and removes its order token.
                if (g.Items.Count == 0) { _groups.Remove(g); _order.Remove("g:" + groupId); }
                Save();
                return OkDict();
            }
        }

        // ---- internal helpers ----
        private static GroupInfo GroupById(string gid)
        {
            foreach (var g in _groups) if (g.Id == gid) return g;
            return null;
        }

        /// <summary>
        /// Takes the largest numeric suffix among ids shaped like "g&lt;digits&gt;" and adds one.
        /// Ids such as the seeded "wsKmlJump" do not match, so with only seeded groups the first
        /// new id is "g1". With g1 and g3 present, the next is "g4".
        /// </summary>
        private static string NextGroupId()
        {
            int max = 0;
            foreach (var g in _groups)
            {
                var m = Regex.Match(g.Id, @"^g(\d+)$");
                if (m.Success) { int n = int.Parse(m.Groups[1].Value); if (n > max) max = n; }
            }
            return "g" + (max + 1);
        }

        /// <summary>
        /// Callers must hold _lock. The surviving groups keep their original relative order.
        /// </summary>
        private static void CleanupEmptyGroups()
        {
            var remaining = new List<GroupInfo>();
            foreach (var g in _groups)
            {
                if (g.Items.Count > 0) remaining.Add(g);
                else _order.Remove("g:" + g.Id);
            }
            _groups = remaining;
        }

        private static Dictionary<string, object> OkDict() => new Dictionary<string, object> { { "ok", true } };
        private static Dictionary<string, object> Fail(string msg) => new Dictionary<string, object> { { "ok", false }, { "msg", msg } };

        /// <summary>
        /// Replaces all three lists. Each FirstRunGroups row gives the group id at position 0, the
        /// display name at position 1, and the member ids after that. Members count as added but
        /// get no top-level token of their own.
        /// </summary>
        private static void SeedDefaults()
        {
            _added = new List<string>();
            _order = new List<string>();
            _groups = new List<GroupInfo>();
            foreach (var gr in FirstRunGroups)
            {
                var g = new GroupInfo { Id = gr[0], Name = gr[1] };
                for (int i = 2; i < gr.Length; i++) { g.Items.Add(gr[i]); }
                foreach (var id in g.Items) if (!_added.Contains(id)) _added.Add(id);
                _groups.Add(g);
                _order.Add("g:" + g.Id);
            }
            int n = 0;
            foreach (var id in FirstRunTopPool)
            {
                // The counter only grows for ids that were actually added, so pool ids already
                // placed in a group do not use up one of the 10 slots.
                if (n >= 10) break;
                if (!_added.Contains(id)) { _added.Add(id); _order.Add(id); n++; }
            }
        }

        /// <summary>
        /// Builtin catalog features other than system ids, in catalog order. This is the fallback
        /// layout with no groups.
        /// </summary>
        internal static List<string> DefaultAdded()
        {
            var list = new List<string>();
            foreach (var it in MarketCatalog.Items)
                if (MarketCatalog.Builtin.Contains(it.Id) && !SystemIds.Contains(it.Id)) list.Add(it.Id);
            return list;
        }

        private static void EnsureLoadedNoLock()
        {
            // Setting the lists to empty before reading means a partially read file leaves usable
            // lists and never triggers a second load.
            if (_added != null) return;
            _added = new List<string>();
            _order = new List<string>();
            _groups = new List<GroupInfo>();
            try
            {
                // On first run the seeded layout is saved and returned as is, without passing
                // through Normalize.
                if (!File.Exists(ConfigPath))
                {
                    SeedDefaults();
                    Save();
                    return;
                }
                string json = File.ReadAllText(ConfigPath);
                // Raises the serializer's input limit to 1048576 characters for this read.
                var ser = new JavaScriptSerializer { MaxJsonLength = 1048576 };
                var obj = ser.Deserialize<Dictionary<string, object>>(json);
                // A file that deserializes to null is sent to the catch fallback below.
                if (obj == null) throw new Exception("empty config");
                // Only a "v" value whose string form is "3" counts as the current format. Any
                // other value, or a missing one, takes the migration path.
                bool v3 = obj.TryGetValue("v", out var vv) && vv != null && vv.ToString() == "3";

                if (obj.TryGetValue("added", out var a) && a is System.Collections.IEnumerable)
                {
                    foreach (var id in (System.Collections.IEnumerable)a)
                    {
                        var s = id == null ? "" : id.ToString();
                        // Blank entries are skipped and the first occurrence wins, so duplicates
                        // collapse.
                        if (s.Length > 0 && !_added.Contains(s)) _added.Add(s);
                    }
                }

                // Order and groups are read only from the current format. Older files carry only
                // the added list.
                if (v3)
                {
                    if (obj.TryGetValue("order", out var o) && o is System.Collections.IEnumerable)
                    {
                        foreach (var t in (System.Collections.IEnumerable)o)
                        {
                            var s = t == null ? "" : t.ToString();
                            if (s.Length > 0 && !_order.Contains(s)) _order.Add(s);
                        }
                    }
                    if (obj.TryGetValue("groups", out var gs) && gs is System.Collections.IEnumerable)
                    {
                        foreach (var gg in (System.Collections.IEnumerable)gs)
                        {
                            if (gg is Dictionary<string, object> d)
                            {
                                var gi = new GroupInfo {
                                    Id = d.TryGetValue("id", out var gid) && gid != null ? gid.ToString() : "",
                                    Name = d.TryGetValue("name", out var gn) && gn != null ? gn.ToString() : ""
                                };
                                // A group without an id is discarded. A missing name becomes an
                                // empty string.
                                if (gi.Id.Length == 0) continue;
                                if (d.TryGetValue("items", out var its) && its is System.Collections.IEnumerable)
                                    foreach (var x in (System.Collections.IEnumerable)its)
                                    {
                                        string id = x == null ? "" : x.ToString();
                                        if (id.Length > 0 && !gi.Items.Contains(id)) gi.Items.Add(id);
                                    }
                                _groups.Add(gi);
                            }
                        }
                    }
                }

                if (!v3)
                {
                    // v1->v3: drop system entries, append missing builtins not already added
                    var migrated = new List<string>();
                    // System ids are dropped and the rest are deduplicated. Builtins not already
                    // present are appended, and the order becomes a flat copy of the added list
                    // with no groups.
                    foreach (var id in _added)
                        if (!SystemIds.Contains(id) && !migrated.Contains(id)) migrated.Add(id);
                    foreach (var id in DefaultAdded())
                        if (!migrated.Contains(id)) migrated.Add(id);
                    _added = migrated;
                    _order = new List<string>(_added);
                    // This save happens before Normalize, so unknown ids written here stay in the
                    // file until the next save.
                    Save(); // persist migration immediately
                }
                Normalize();
            }
            catch
            {
                // On any read, parse, or normalization failure, the builtin default layout with no
                // groups is used in memory and nothing is written. The bad file stays until the
                // next mutation overwrites it.
                _added = DefaultAdded();
                _order = new List<string>(_added);
                _groups = new List<GroupInfo>();
            }
        }

        // Normalize is defensive: it does NOT inject builtins or groups. Migration / first-run
        // is EnsureLoaded's job. This avoids re-adding user-deleted builtins and re-creating
        // user-disbanded groups.
        private static void Normalize()
        {
            // Step 1 keeps only known ids in _added, deduplicated, in their first-seen order.
            var known = Known();
            var aSet = new HashSet<string>();
            var aList = new List<string>();
            foreach (var id in _added)
            {
                if (!known.Contains(id) || aSet.Contains(id)) continue;
                aSet.Add(id); aList.Add(id);
            }

            // 2. validate groups: items also added, dedupe by group id; empty groups not saved
            var gList = new List<GroupInfo>();
            var gById = new Dictionary<string, GroupInfo>();
            foreach (var g in _groups)
            {
                // Null groups, groups with empty ids, and repeated ids are skipped, so the first
                // group with a given id wins. Members must be known, on the workbench, and unique
                // within the group.
                if (g == null || string.IsNullOrEmpty(g.Id) || gById.ContainsKey(g.Id)) continue;
                var items = new List<string>();
                var inner = new HashSet<string>();
                foreach (var x in g.Items)
                {
                    if (!known.Contains(x) || inner.Contains(x) || !aSet.Contains(x)) continue;
                    inner.Add(x); items.Add(x);
                }
                if (items.Count == 0) continue;
                var kept = new GroupInfo { Id = g.Id, Name = g.Name ?? "", Items = items };
                gList.Add(kept);
                gById[g.Id] = kept;
            }

            // 3. rebuild order: use _order existing elements (g: references existing groups, tokens must be added), append remaining added, dedupe
            var ordered = new List<string>();
            var oSet = new HashSet<string>();
            // An empty order is rebuilt from the filtered added list. Group tokens survive only if
            // they point to a kept group, and plain tokens only if they are known and added.
            foreach (var t in (_order != null && _order.Count > 0 ? _order : aList))
            {
                if (string.IsNullOrEmpty(t) || oSet.Contains(t)) continue;
                if (t.StartsWith("g:"))
                {
                    if (!gById.ContainsKey(t.Substring(2))) continue;
                }
                else
                {
                    if (!known.Contains(t) || !aSet.Contains(t)) continue;
                }
                oSet.Add(t); ordered.Add(t);
            }
            // Added ids that are neither placed in the order nor inside a kept group are appended
            // at the end as standalone entries.
            foreach (var id in aList)
            {
                if (oSet.Contains(id)) continue;
                bool inGroup = false;
                foreach (var gg in gList)
                    if (gg.Items.Contains(id)) { inGroup = true; break; }
                if (inGroup) continue;
                oSet.Add(id); ordered.Add(id);
            }

            // 4. _added aligns to "order-visible flattened"; orphans (in added but group token hidden)
            // must not be counted as occupying a group member slot downstream
            var visibleAdded = new List<string>();
            var visibleSeen = new HashSet<string>();
            // Tokens in ordered were already checked against gById, so each group lookup succeeds.
            // The group's members are expanded in place.
            foreach (var t in ordered)
            {
                if (t.StartsWith("g:"))
                {
                    var gr = gById[t.Substring(2)];
                    if (gr == null) continue;
                    foreach (var x in gr.Items) Push(x);
                }
                else Push(t);
            }
            // Shared by both branches, so an id appears once in the flattened list even if it
            // turns up twice.
            void Push(string id)
            {
                if (!known.Contains(id) || visibleSeen.Contains(id)) return;
                visibleSeen.Add(id); visibleAdded.Add(id);
            }
            // A member of a group whose token is absent from the order drops out of _added,
            // although that group stays in _groups.
            _added = visibleAdded;
            _order = ordered;
            _groups = gList;
        }

        /// <summary>
        /// Any exception is swallowed. The in-memory change stands even if writing fails, and
        /// callers still report success.
        /// </summary>
        private static void Save()
        {
            try
            {
                string path = ConfigPath;
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var ser = new JavaScriptSerializer();
                var groupsOut = new List<Dictionary<string, object>>();
                foreach (var g in _groups)
                    groupsOut.Add(new Dictionary<string, object> { { "id", g.Id }, { "name", g.Name }, { "items", g.Items } });
                // Always writes format 3, so whatever loads next skips migration. The timestamp
                // uses local time.
                string json = ser.Serialize(new Dictionary<string, object>
                {
                    { "v", 3 },
                    { "added", _added },
                    { "order", _order },
                    { "groups", groupsOut },
                    { "savedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                });
                // Writing to a side file first and then replacing the target avoids leaving a
                // half-written config if the write fails. No backup copy is kept.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, System.Text.Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch { }
        }
    }
}
