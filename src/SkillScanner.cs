/*
 * Builds, for every visible survivor, a per-skill record of the area effects it uses. It does this
 * by walking each skill definition's fields, the prefabs and entity states they reference, and the
 * IL of those states' methods read through Mono.Cecil. Scan fills shared static sets of state
 * types and projectile catalog indices, plus the Results list that the summary builders turn into
 * rich text and a plain report. While one skill is walked, static fields (current, stateQueue, the
 * visited sets, excludedStates, suppressRawOverlap) carry the walk's state, so only one walk may
 * run at a time. Cecil modules are opened lazily per assembly, cached for the whole scan and
 * disposed when it ends.
 */
using BepInEx;
using MethodDefinition = Mono.Cecil.MethodDefinition;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WiderBlasts
{
    /// <summary>
    /// Finds the explosions, damage zones, area searches and melee hitboxes that survivor
    /// skills use, and summarizes them for the mod's settings UI.
    /// </summary>
    internal static class SkillScanner
    {
        /// <summary>
        /// Catalog indices of projectiles from non-excluded skills that carry a ProjectileExplosion
        /// with a positive radius and a ProjectileDamage on the same object; filled by Register.
        /// </summary>
        internal static readonly HashSet<int> ExplosionProjectileIndices = new();
        /// <summary>
        /// Catalog indices of projectiles that ScanPrefab judged to be damage zones, from
        /// non-excluded skills.
        /// </summary>
        internal static readonly HashSet<int> ZoneProjectileIndices = new();
        /// <summary>
        /// State types reached from non-excluded skills.
        /// </summary>
        internal static readonly HashSet<Type> SkillStateTypes = new();
        /// <summary>
        /// A state shared by an excluded and a non-excluded skill ends up in both this set and
        /// SkillStateTypes.
        /// </summary>
        internal static readonly HashSet<Type> ExcludedStateTypes = new();

        /// <summary>
        /// Maps each skill state to whether only primary skills use it.
        /// </summary>
        internal static readonly Dictionary<Type, bool> StateOnlyPrimary = new();
        /// <summary>
        /// One entry per scanned survivor, in catalog order; a survivor whose scan threw is left
        /// out.
        /// </summary>
        internal static readonly List<SurvivorInfo> Results = new();

        /// <summary>
        /// A null value records that an assembly could not be read, so the same Scan doesn't try it
        /// again.
        /// </summary>
        private static readonly Dictionary<Assembly, Mono.Cecil.ModuleDefinition> modules = new();
        /// <summary>
        /// Maps simple names to loaded assemblies for ResolveType; when two assemblies share a
        /// name, the one enumerated last wins.
        /// </summary>
        private static readonly Dictionary<string, Assembly> assembliesByName = new();
        /// <summary>
        /// Used by ScanInstruction to tell the game's own module apart from mod modules when
        /// deciding which calls to follow.
        /// </summary>
        private static Assembly ror2Assembly;
        /// <summary>
        /// Names, internal names or tokens of skills listed in the settings, matched without regard
        /// to case.
        /// </summary>
        private static HashSet<string> excludedNames;

        /// <summary>
        /// Every shared collection is cleared first, so calling Scan again rebuilds the results
        /// instead of adding to the old ones.
        /// </summary>
        internal static void Scan()
        {
            ror2Assembly = typeof(RoR2.BlastAttack).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                assembliesByName[assembly.GetName().Name] = assembly;
            }

            // The setting is split on commas, trimmed, and empty entries are dropped, e.g. " Foo,
            // ,bar" gives {Foo, bar}.
            excludedNames = new HashSet<string>(WiderBlastsPlugin.ExcludedSkills.Value
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

            Results.Clear();
            ExplosionProjectileIndices.Clear();
            ZoneProjectileIndices.Clear();
            SkillStateTypes.Clear();
            ExcludedStateTypes.Clear();
            StateOnlyPrimary.Clear();
            try
            {
                // The try/finally disposes and clears the cached Cecil modules even if the loop
                // throws, so the next Scan reopens them.
                foreach (var survivor in RoR2.SurvivorCatalog.orderedSurvivorDefs)
                {
                    // Unity's overloaded truth test also treats destroyed objects as missing;
                    // hidden survivors are not scanned.
                    if (!survivor || survivor.hidden || !survivor.bodyPrefab) continue;
                    // A failure in one survivor is logged and only that survivor is dropped.
                    try { Results.Add(ScanSurvivor(survivor)); }
                    catch (Exception e) { WiderBlastsPlugin.Log.LogWarning($"Skipped survivor {survivor.cachedName}: {e.Message}"); }
                }
            }
            finally
            {
                // The null check is needed because unreadable assemblies are cached as null.
                foreach (var module in modules.Values) module?.Dispose();
                modules.Clear();
            }

            WiderBlastsPlugin.Log.LogInfo($"Scanned {Results.Count} survivors: {SkillStateTypes.Count} skill states, " +
                $"{ExplosionProjectileIndices.Count} exploding and {ZoneProjectileIndices.Count} zone projectiles, {ExcludedStateTypes.Count} excluded states.");
        }

        // ------------------------------------------------------------------
        // Per survivor.
        // ------------------------------------------------------------------

        private static SurvivorInfo ScanSurvivor(RoR2.SurvivorDef survivor)
        {
            // The body's state machines decide which idle states to exclude; then every variant of
            // every GenericSkill family is scanned, registered and listed.
            var body = survivor.bodyPrefab;
            // Falls back to the body prefab's name when the token has no translation.
            var info = new SurvivorInfo { Name = Resolve(survivor.displayNameToken, body.name) };

            // States that only matter while idle, walking or spawning. The skill walk must ignore them.
            excludedStates = new HashSet<Type> { typeof(EntityStates.Uninitialized), typeof(EntityStates.Idle), typeof(EntityStates.GenericCharacterMain) };
            // excludedStates is rebuilt for each survivor and read by ScanSkill, since each body
            // has its own initial and main states.
            foreach (var machine in body.GetComponents<RoR2.EntityStateMachine>())
            {
                AddIfNotNull(excludedStates, machine.initialStateType.stateType);
                AddIfNotNull(excludedStates, machine.mainStateType.stateType);
            }

            var locator = body.GetComponent<RoR2.SkillLocator>();
            // Tracks SkillDefs across all slots of this body, so a SkillDef in two families is
            // scanned once and listed under the first slot that has it.
            var done = new HashSet<RoR2.Skills.SkillDef>();
            foreach (var genericSkill in body.GetComponents<RoR2.GenericSkill>())
            {
                var family = genericSkill.skillFamily;
                if (!family) continue;
                // Skills outside the main slots are labelled with the GenericSkill's skillName, or
                // "Other" when it has none.
                var slot = locator ? locator.FindSkillSlot(genericSkill) : RoR2.SkillSlot.None;
                string slotName = slot != RoR2.SkillSlot.None ? slot.ToString()
                    : (string.IsNullOrEmpty(genericSkill.skillName) ? "Other" : genericSkill.skillName);

                foreach (var variant in family.variants)
                {
                    var skillDef = variant.skillDef;
                    if (!skillDef || !done.Add(skillDef)) continue;
                    var skill = new SkillInfo
                    {
                        Slot = slotName,
                        SlotEnum = slot,
                        MainSlot = slot != RoR2.SkillSlot.None,
                        Name = Resolve(skillDef.skillNameToken, skillDef.skillName),
                    };
                    // A skill is excluded if its display name, internal name or token is listed;
                    // the ?? "" keeps a null name from reaching Contains.
                    skill.Excluded = excludedNames.Contains(skill.Name) || excludedNames.Contains(skillDef.skillName ?? "")
                                     || excludedNames.Contains(skillDef.skillNameToken ?? "");
                    // If scanning throws, whatever was found so far stays on the skill, and it is
                    // still registered and listed.
                    try { ScanSkill(skillDef, skill); }
                    catch (Exception e) { WiderBlastsPlugin.Log.LogWarning($"Error scanning {info.Name} / {skill.Name}: {e.Message}"); }

                    Register(skill);
                    info.Skills.Add(skill);
                }
            }
            return info;
        }

        /// <summary>
        /// Merges one scanned skill into the shared sets; excluded skills add only their states to
        /// ExcludedStateTypes.
        /// </summary>
        private static void Register(SkillInfo skill)
        {
            if (skill.Excluded)
            {
                // Excluded skills only contribute their states, so the hooks can tell them apart.
                ExcludedStateTypes.UnionWith(skill.States);
                return;
            }
            SkillStateTypes.UnionWith(skill.States);
            ExplosionProjectileIndices.UnionWith(skill.ExplosionProjectiles);
            ZoneProjectileIndices.UnionWith(skill.ZoneProjectiles);

            bool primary = skill.SlotEnum == RoR2.SkillSlot.Primary;
            foreach (var state in skill.States)
            {
                // The flag stays true only while every non-excluded skill using the state is
                // primary: a primary skill first gives true, a utility skill sharing it gives
                // (true) && false = false, and once false it cannot return to true.
                StateOnlyPrimary[state] = (!StateOnlyPrimary.TryGetValue(state, out var only) || only) && primary;
            }
        }

        /// <summary>Walks a skill's fields, its state prefabs and their state graph, finding what they use.</summary>
        private static void ScanSkill(RoR2.Skills.SkillDef skillDef, SkillInfo skill)
        {
            // The visited sets are reset per skill, so a state or prefab shared by two skills is
            // recorded under both.
            current = skill;
            stateQueue = new Queue<Type>();
            visitedStates = new HashSet<Type>();
            visitedPrefabs = new HashSet<GameObject>();
            visitedMethods = new HashSet<MethodDefinition>();

            // Walks the SkillDef subclass down to ScriptableObject with nesting allowed, so its
            // state and prefab fields seed the queue.
            foreach (var field in AllFields(skillDef.GetType(), typeof(ScriptableObject)))
            {
                if (field.IsStatic) continue;
                HandleValue(field.GetValue(skillDef), true);
            }

            // Breadth-first over states. Excluded states also count toward visitedStates, and once
            // MaxStatesPerSkill (64) is reached, states still queued are left unscanned.
            while (stateQueue.Count > 0 && visitedStates.Count < MaxStatesPerSkill)
            {
                var stateType = stateQueue.Dequeue();
                // A type queued twice is skipped on its second dequeue. Excluded states are marked
                // visited but neither recorded nor expanded, so the walk stops at them.
                if (!visitedStates.Add(stateType) || excludedStates.Contains(stateType)) continue;

                skill.States.Add(stateType);
                // A special case is listed once per skill even if several of its states map to the
                // same entry.
                if (BlastHooks.SpecialCases.TryGetValue(stateType, out var special) && !skill.Specials.Contains(special))
                    skill.Specials.Add(special);

                // Fields are read before code; both may queue further states, which this loop
                // picks up.
                ScanStateFields(stateType);
                ScanStateCode(stateType);
            }
            // Cleared only on a normal return; the next ScanSkill sets it again in any case.
            current = null;
        }

        private static SkillInfo current;
        private static Queue<Type> stateQueue;
        private static HashSet<Type> visitedStates;
        private static HashSet<GameObject> visitedPrefabs;
        private static HashSet<MethodDefinition> visitedMethods;
        // States a character runs outside its skills (spawn, idle, main); the walk stops at them
        // so that it doesn't pick up unrelated states.
        private static HashSet<Type> excludedStates;
        /// <summary>
        /// True only while ScanStateCode walks a state that has a special case; read by
        /// ScanInstruction.
        /// </summary>
        private static bool suppressRawOverlap;

        private static void EnqueueState(Type type)
        {
            // Only concrete EntityState subclasses are queued. A visited state is not queued
            // again, but an unvisited one may sit in the queue more than once.
            if (type == null || type.IsAbstract || !typeof(EntityStates.EntityState).IsAssignableFrom(type)) return;
            if (!visitedStates.Contains(type)) stateQueue.Enqueue(type);
        }

        /// <summary>
        /// Reads the fields of a state. Instance fields are read from a fresh instance, so
        /// that values set by its constructor are seen.
        /// </summary>
        private static void ScanStateFields(Type stateType)
        {
            EntityStates.EntityState instance = null;
            // If the state can't be built, instance fields read as null and only static fields
            // contribute.
            try { instance = RoR2.EntityStateCatalog.InstantiateState(stateType); }
            catch (Exception) { }

            foreach (var field in AllFields(stateType, typeof(EntityStates.EntityState)))
            {
                // Fields of open generic types can't be read with GetValue, so they are skipped.
                if (field.DeclaringType.ContainsGenericParameters) continue;
                object value;
                // A field whose read throws is skipped without stopping the rest.
                try { value = field.IsStatic ? field.GetValue(null) : (instance != null ? field.GetValue(instance) : null); }
                catch (Exception) { continue; }
                HandleValue(value, false);
            }
        }

        /// <summary>
        /// Prefabs go to ScanPrefab at depth 0 and state types to the queue. allowNested is true
        /// only for SkillDef fields, where arrays of plain objects are opened one level and their
        /// fields handled with allowNested false, so nesting goes no deeper.
        /// </summary>
        private static void HandleValue(object value, bool allowNested)
        {
            switch (value)
            {
                case null: return;
                case GameObject go: ScanPrefab(go, 0); break;
                case EntityStates.SerializableEntityStateType t: EnqueueState(t.stateType); break;
                case Type t: EnqueueState(t); break;
                case GameObject[] arr:
                    foreach (var item in arr) ScanPrefab(item, 0);
                    break;
                case EntityStates.SerializableEntityStateType[] arr:
                    foreach (var item in arr) EnqueueState(item.stateType);
                    break;
                default:
                    if (!allowNested) break;
                    // Plain objects inside arrays: read their fields one level deep.
                    if (value is Array array)
                    {
                        foreach (var item in array)
                        {
                            // Arrays of Unity objects, such as ScriptableObjects, are not opened;
                            // only plain objects are.
                            if (item == null || item is UnityEngine.Object) continue;
                            foreach (var f in item.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                                HandleValue(f.GetValue(item), false);
                        }
                    }
                    break;
            }
        }

        private static void ScanPrefab(GameObject prefab, int depth)
        {
            // Directly found prefabs start at depth 0, and each follow-up adds one; past
            // MaxPrefabDepth (4) they are ignored. visitedPrefabs stops loops such as a projectile
            // that references itself.
            if (!prefab || depth > MaxPrefabDepth || !visitedPrefabs.Add(prefab)) return;

            var projectile = prefab.GetComponent<RoR2.Projectile.ProjectileController>();
            // A prefab with a CharacterBody and no ProjectileController is a body, not an attack,
            // and is skipped.
            if (!projectile && prefab.GetComponent<RoR2.CharacterBody>()) return;

            // -1 marks a prefab that isn't a projectile; its explosions are still described but no
            // index is recorded.
            int projectileIndex = projectile ? RoR2.ProjectileCatalog.GetProjectileIndex(projectile) : -1;
            var explosions = prefab.GetComponentsInChildren<RoR2.Projectile.ProjectileExplosion>(true);
            foreach (var explosion in explosions)
            {
                if (explosion.blastRadius <= 0f || !explosion.GetComponent<RoR2.Projectile.ProjectileDamage>()) continue;
                // The format drops a trailing .0 and keeps one decimal, e.g. a radius of 7 gives
                // "7 m explosion" and 7.5 gives "7.5 m explosion"; equal descriptions are listed
                // once.
                string description = $"{explosion.blastRadius:0.#} m explosion";
                if (!current.Explosions.Contains(description)) current.Explosions.Add(description);
                if (projectileIndex >= 0) current.ExplosionProjectiles.Add(projectileIndex);
            }

            bool dotZone = prefab.GetComponentInChildren<RoR2.Projectile.ProjectileDotZone>(true);
            // A projectile that doesn't move but has an overlap attack also counts as a damage zone.
            if (!dotZone && prefab.GetComponentInChildren<RoR2.Projectile.ProjectileOverlapAttack>(true))
            {
                var motion = prefab.GetComponent<RoR2.Projectile.ProjectileSimple>();
                // Without a ProjectileSimple the overlap projectile isn't counted as a zone.
                dotZone = motion && motion.desiredForwardSpeed <= 0f;
            }

            // A zone is only recorded for a catalogued projectile, since the hooks are keyed by
            // projectile index.
            if (dotZone && projectileIndex >= 0)
            {
                current.Zone = true;
                current.ZoneProjectiles.Add(projectileIndex);
            }

            // States run by machines on the projectile itself, such as deployables, join the
            // skill's walk.
            foreach (var machine in prefab.GetComponentsInChildren<RoR2.EntityStateMachine>(true))
            {
                EnqueueState(machine.initialStateType.stateType);
                EnqueueState(machine.mainStateType.stateType);
            }

            // Follow-up projectile prefabs referenced by MonoBehaviours.
            foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour) continue;
                // Only GameObject fields whose target is a projectile are followed, one depth
                // level further.
                foreach (var field in AllFields(behaviour.GetType(), typeof(UnityEngine.MonoBehaviour)))
                {
                    if (field.IsStatic || field.FieldType != typeof(GameObject)) continue;
                    var go = field.GetValue(behaviour) as GameObject;
                    if (go && go.GetComponent<RoR2.Projectile.ProjectileController>()) ScanPrefab(go, depth + 1);
                }
            }
        }

        /// <summary>Walks a state class for explosions and projectiles its methods create.</summary>
        private static void ScanStateCode(Type stateType)
        {
            // States with a special case are scaled through it, so their raw sphere checks
            // don't count as an unscaled area.
            suppressRawOverlap = BlastHooks.SpecialCases.ContainsKey(stateType);

            // Walks the class and its bases up to EntityState. BaseState and BaseSkillState are
            // skipped, so members they give most states are not scanned for every skill.
            for (Type t = stateType; t != null && t != typeof(EntityStates.EntityState); t = t.BaseType)
            {
                if (t == typeof(EntityStates.BaseState) || t == typeof(EntityStates.BaseSkillState)) continue;
                var typeDef = GetTypeDefinition(t);
                // Null when the assembly can't be read or the type isn't in its module; that level
                // is then skipped.
                if (typeDef == null) continue;
                foreach (var method in typeDef.Methods)
                    ScanMethod(method, 0);
            }
            // Reset so that a later scan of a state without a special case reports its sphere
            // checks.
            suppressRawOverlap = false;
        }

        private static void ScanMethod(MethodDefinition method, int depth)
        {
            // visitedMethods is per skill, so a helper called from several states is read once per
            // skill; abstract and extern methods have no body.
            if (method == null || !method.HasBody || !visitedMethods.Add(method)) return;

            foreach (var ins in method.Body.Instructions)
            {
                // An instruction that fails to resolve is skipped; the rest of the method is still
                // read.
                try { ScanInstruction(method, ins, depth); }
                catch (Exception) { }
            }
        }

        private static void ScanInstruction(MethodDefinition method, Mono.Cecil.Cil.Instruction ins, int depth)
        {
            // Only three operand kinds matter: method calls and constructors, loads of static
            // GameObject fields, and typeof tokens.
            switch (ins.Operand)
            {
                case Mono.Cecil.MethodReference methodRef:
                {
                    var declaring = methodRef.DeclaringType.FullName;
                    // Constructing a BlastAttack, SphereSearch or OverlapAttack marks the skill's
                    // area kind at once.
                    if (ins.OpCode == Mono.Cecil.Cil.OpCodes.Newobj)
                    {
                        switch (declaring)
                        {
                            case "RoR2.BlastAttack": current.BlastInCode = true; return;
                            case "RoR2.SphereSearch": current.AreaSearch = true; return;
                            case "RoR2.OverlapAttack": current.Melee = true; return;
                        }
                        // State transitions: new Fly(...)
                        var newType = ResolveType(methodRef.DeclaringType);
                        if (newType != null && typeof(EntityStates.EntityState).IsAssignableFrom(newType)) { EnqueueState(newType); return; }
                    }
                    // A Fire call on a BlastAttack counts even where the object was built
                    // elsewhere.
                    if (declaring == "RoR2.BlastAttack" && methodRef.Name == "Fire") { current.BlastInCode = true; return; }
                    // Matched by name alone, whatever type declares it.
                    if (methodRef.Name == "InitMeleeOverlap") { current.Melee = true; return; }
                    // StartsWith also matches variants such as OverlapSphereNonAlloc.
                    if ((declaring == "UnityEngine.Physics" || declaring == "RoR2.HGPhysics") && methodRef.Name.StartsWith("OverlapSphere"))
                    {
                        current.RawOverlap |= !suppressRawOverlap;
                        return;
                    }

                    // Follow calls within the same module: any method of a mod, and the game's own EntityStates helpers.
                    if (depth < MaxCallDepth && methodRef.DeclaringType.Scope == method.Module
                        && (method.Module.Assembly.Name.Name != ror2Assembly.GetName().Name || OuterNamespace(methodRef.DeclaringType).StartsWith("EntityStates")))
                    {
                        // Resolve reads the callee from the same module; callees declared on
                        // EntityState types are not followed. With MaxCallDepth 2, a state method
                        // at depth 0 reaches helpers at depths 1 and 2, but not a third level.
                        var callee = methodRef.Resolve();
                        if (callee != null && !IsEntityStateType(callee.DeclaringType)) ScanMethod(callee, depth + 1);
                    }
                    return;
                }
                case Mono.Cecil.FieldReference fieldRef when ins.OpCode == Mono.Cecil.Cil.OpCodes.Ldsfld:
                {
                    // Only static fields typed GameObject or GameObject[] are read; other static
                    // loads are ignored.
                    if (fieldRef.FieldType.FullName != "UnityEngine.GameObject" && fieldRef.FieldType.FullName != "UnityEngine.GameObject[]") return;
                    var type = ResolveType(fieldRef.DeclaringType);
                    // The value is read through Reflection from the running game, so the prefab
                    // assigned at runtime is what gets scanned.
                    if (type?.GetField(fieldRef.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) is { } field
                        && !type.ContainsGenericParameters) HandleValue(field.GetValue(null), false);
                    break;
                }
                case Mono.Cecil.TypeReference typeRef when ins.OpCode == Mono.Cecil.Cil.OpCodes.Ldtoken:
                {
                    // A typeof token of a state type queues it; tokens of other types fail
                    // EnqueueState's checks and are ignored.
                    EnqueueState(ResolveType(typeRef)); // typeof(SomeState)
                    break;
                }
            }
        }

        /// <summary>
        /// In Cecil a nested type has an empty Namespace, so the walk climbs to the outermost type
        /// first.
        /// </summary>
        private static string OuterNamespace(Mono.Cecil.TypeReference type)
        {
            while (type.DeclaringType != null) type = type.DeclaringType;
            return type.Namespace ?? "";
        }

        /// <summary>
        /// A Cecil definition that has no runtime match counts as not a state.
        /// </summary>
        private static bool IsEntityStateType(Mono.Cecil.TypeDefinition typeDef)
            => ResolveType(typeDef) is { } type && typeof(EntityStates.EntityState).IsAssignableFrom(type);

        // ------------------------------------------------------------------
        // IL reading of the other mods and the game's own code.
        // ------------------------------------------------------------------

        private static Mono.Cecil.TypeDefinition GetTypeDefinition(Type type)
        {
            // Modules are read in Deferred mode and cached per assembly until Scan disposes them.
            var assembly = type.Assembly;
            if (!modules.TryGetValue(assembly, out var module))
            {
                module = null;
                try
                {
                    string path = assembly.Location;
                    // Assemblies loaded from memory have an empty Location, so the Managed folder
                    // is tried by simple name.
                    if (string.IsNullOrEmpty(path)) path = Path.Combine(Paths.ManagedPath, assembly.GetName().Name + ".dll");
                    if (File.Exists(path)) module = Mono.Cecil.ModuleDefinition.ReadModule(path, new Mono.Cecil.ReaderParameters { ReadingMode = Mono.Cecil.ReadingMode.Deferred });
                    else WiderBlastsPlugin.Log.LogWarning($"No file for {assembly.GetName().Name}; skill code in it is not scanned.");
                }
                catch (Exception e) { WiderBlastsPlugin.Log.LogDebug($"Cannot read {assembly.GetName().Name}: {e.Message}"); }
                // The result is cached even when null, so a failed read is logged once per Scan.
                modules[assembly] = module;
            }
            if (module == null) return null;
            var lookupType = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            // Generic types are looked up by their definition; Reflection nests with '+' and Cecil
            // with '/', e.g. "Outer+Inner" becomes "Outer/Inner".
            return module.GetType(lookupType.FullName.Replace('+', '/'));
        }

        /// <summary>Resolves a Cecil type to a Reflection type in the running game.</summary>
        private static Type ResolveType(Mono.Cecil.TypeReference typeRef)
        {
            if (typeRef == null) return null;
            // A generic instance is reduced to its element type before lookup.
            if (typeRef is Mono.Cecil.GenericInstanceType instance) typeRef = instance.ElementType;
            // The scope is either the module the type is defined in or a reference to another
            // assembly; anything else can't be mapped.
            string scopeName = typeRef.Scope switch
            {
                Mono.Cecil.ModuleDefinition module => module.Assembly.Name.Name,
                Mono.Cecil.AssemblyNameReference assemblyRef => assemblyRef.Name,
                _ => null,
            };
            if (scopeName == null || !assembliesByName.TryGetValue(scopeName, out var assembly)) return null;
            // The reverse of GetTypeDefinition's separator swap; throwOnError false gives null for
            // an unknown name.
            return assembly.GetType(typeRef.FullName.Replace('/', '+'), false);
        }

        private static IEnumerable<FieldInfo> AllFields(Type type, Type stopAt)
        {
            // Queries each level with DeclaredOnly so private fields of base types are included
            // and no field is yielded twice; stopAt and object themselves are not read. Static
            // fields are yielded too.
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        private static void AddIfNotNull(HashSet<Type> set, Type type) { if (type != null) set.Add(type); }

        private static string Resolve(string token, string fallback)
        {
            // Returns the translation, else the fallback, else the raw token, e.g. an unknown
            // token with an empty fallback returns the token.
            if (string.IsNullOrEmpty(token)) return fallback;
            var text = RoR2.Language.GetString(token);
            if (!string.IsNullOrEmpty(text) && text != token) return text;
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            return token;
        }

        // ------------------------------------------------------------------
        // Summaries for the mod's own UI (RiskOfOptions sidebar tabs).
        // ------------------------------------------------------------------

        internal static string BuildSummary()
        {
            // Counts survivors with at least one affected skill, out of all that were scanned.
            int survivors = Results.Count(r => r.AffectedCount > 0);
            int skills = Results.Sum(r => r.AffectedCount);
            return "Adds the <style=cIsDamage>Shockwave Lens</style>, a white item that makes skill areas bigger: " +
                   "explosions, damage zones, area searches and (optionally) melee hitboxes.\n\n" +
                   $"<style=cIsDamage>{skills}</style> skills across <style=cIsDamage>{survivors}</style> of {Results.Count} survivors are affected.\n" +
                   "Open the <style=cIsUtility>Affected Skills</style> tab and hover a survivor to see which skills.";
        }

        internal static string BuildSurvivorText(SurvivorInfo survivor)
        {
            var sb = new StringBuilder();
            // The three groups don't overlap, since HasUnscaledArea requires !Affected; the last
            // holds only visible skills with no area.
            var affected = survivor.Skills.Where(s => s.Affected).ToList();
            var unscaledWithArea = survivor.Skills.Where(s => s.HasUnscaledArea).ToList();
            var noArea = survivor.Skills.Where(s => s.Visible && !s.Affected && !s.HasUnscaledArea).ToList();

            sb.Append("<style=cIsDamage>Bigger with Shockwave Lens:</style>\n");
            // The heading always appears, with "(none)" when nothing is affected.
            if (affected.Count == 0) sb.Append("  (none)\n");
            foreach (var s in affected)
                sb.Append("  ").Append(s.Slot).Append(": ").Append(s.Name).Append("  <style=cStack>").Append(Detail(s)).Append("</style>\n");

            if (unscaledWithArea.Count > 0)
            {
                sb.Append("\n<style=cIsUtility>Has an area, but not scaled:</style>\n");
                foreach (var s in unscaledWithArea)
                    sb.Append("  ").Append(s.Slot).Append(": ").Append(s.Name).Append("  <style=cStack>").Append(UnscaledReason(s)).Append("</style>\n");
            }

            if (noArea.Count > 0)
            {
                sb.Append("\n<style=cStack>No area: ");
                sb.Append(string.Join(", ", noArea.Select(s => s.Name)));
                sb.Append("</style>");
            }
            return sb.ToString();
        }

        private static string Detail(SkillInfo s)
        {
            // Parts follow a fixed order: explosion radii, special cases, then the area flags.
            var parts = new List<string>(s.Explosions);
            parts.AddRange(s.Specials);
            if (s.BlastInCode) parts.Add("blast in skill code");
            if (s.Zone) parts.Add("damage zone");
            if (s.AreaSearch) parts.Add("area search");
            if (s.MeleeScaled) parts.Add("melee hitbox");
            return string.Join(", ", parts);
        }

        private static string UnscaledReason(SkillInfo s)
        {
            // Exclusion is reported first, then melee left unscaled by MeleeAllowedForSlot, and
            // otherwise an unscaled sphere check.
            if (s.Excluded) return "excluded in settings";
            // The primary wording is used only when the skill is primary and melee scaling is set
            // to NonPrimary.
            if (s.Melee) return s.SlotEnum == RoR2.SkillSlot.Primary && WiderBlastsPlugin.MeleeScaling.Value == MeleeScalingMode.NonPrimary
                ? "primary melee hitbox (off in settings)" : "melee hitbox (off in settings)";
            return "uses a sphere check this mod can't scale yet";
        }

        internal static string BuildPlainReport()
        {
            var sb = new StringBuilder();
            foreach (var survivor in Results)
            {
                sb.AppendLine($"{survivor.Name} ({survivor.AffectedCount} affected)");
                foreach (var s in survivor.Skills)
                {
                    // Skills outside the main slots with no area at all are left out of the
                    // report.
                    if (!s.Visible) continue;
                    if (s.Affected) sb.AppendLine($"  AFFECTED     {s.Slot}: {s.Name}  [{Detail(s)}]");
                    else if (s.HasUnscaledArea) sb.AppendLine($"  NOT SCALED   {s.Slot}: {s.Name}  [{UnscaledReason(s)}]");
                    else sb.AppendLine($"  -            {s.Slot}: {s.Name}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Limits on states per skill, prefab follow-up depth and nested call depth, used by
        /// ScanSkill, ScanPrefab and ScanInstruction.
        /// </summary>
        private const int MaxStatesPerSkill = 64;
        private const int MaxPrefabDepth = 4;
        private const int MaxCallDepth = 2;

        internal class SurvivorInfo
        {
            public string Name;
            public readonly List<SkillInfo> Skills = new();
            /// <summary>
            /// Recomputed on every read from the skills' current flags and settings.
            /// </summary>
            public int AffectedCount => Skills.Count(s => s.Affected);
        }

        internal class SkillInfo
        {
            public string Slot;
            public string Name;
            public RoR2.SkillSlot SlotEnum;
            public bool MainSlot;
            public bool Excluded;
            public readonly List<string> Explosions = new();
            public readonly List<string> Specials = new();
            public readonly HashSet<Type> States = new();
            public readonly HashSet<int> ExplosionProjectiles = new();
            public readonly HashSet<int> ZoneProjectiles = new();
            public bool BlastInCode, Zone, AreaSearch, Melee, RawOverlap;
            /// <summary>
            /// Depends on the current melee setting, so it can change between reads without a
            /// rescan.
            /// </summary>
            public bool MeleeScaled => Melee && BlastHooks.MeleeAllowedForSlot(SlotEnum);
            /// <summary>
            /// Excluded skills are never affected, whatever they use.
            /// </summary>
            public bool Affected => !Excluded && (Explosions.Count > 0 || Specials.Count > 0 || BlastInCode || Zone || AreaSearch || MeleeScaled);
            /// <summary>
            /// A skill with any area kind that isn't affected lands here, including excluded skills
            /// and raw sphere checks.
            /// </summary>
            public bool HasUnscaledArea => !Affected && (Melee || RawOverlap || Explosions.Count > 0 || Specials.Count > 0 || BlastInCode || Zone || AreaSearch);
            /// <summary>
            /// Main-slot skills are always shown; other slots only when they have an area.
            /// </summary>
            public bool Visible => MainSlot || Affected || HasUnscaledArea;
        }
    }
}
