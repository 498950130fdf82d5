/*
 * Hooks the game's stat-cost, stat-change, action start and end, end-of-use reward, fill and
 * crafting preview methods through Harmony, and feeds what they see into the measurer and the
 * recipe sites. A cost call's prefix pushes a frame onto a shared stack. The change event fills
 * the innermost open frame for the same stat, and the postfix pops the frame and passes the
 * finished call on. Flags set by the action, reward and fill hooks decide which cost calls count
 * and how they are marked. Shared state is touched only under Gate or through Interlocked. The
 * first failure in a measuring hook turns the measuring hooks off, and the crafting hooks have
 * their own flag.
 */
using System;
using System.Collections.Generic;
using ExactNumbers.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;

namespace ExactNumbers.Adapters
{
    /// <summary>The game method hooks and their bookkeeping.</summary>
    /// <remarks>
    /// A cost call is paired with the change event it fires. Hooks never let an exception through and
    /// stop for the game's running session once one fails.
    /// </remarks>
    internal static class MeasureHooks
    {
        /// <summary>The lock over the measuring state.</summary>
        public static readonly object Gate = new();
        /// <summary>The cap on the touches in flight, so one that never finishes cannot grow without limit.</summary>
        private const int MaxDepth = 16;
        /// <summary>The game's logging, kept so a broken hook can say why it stopped.</summary>
        private static Action<string> _log = delegate { };
        /// <summary>Where the detailed trace goes, doing nothing unless tracing is on.</summary>
        private static Action<string> _trace = delegate { };
        /// <summary>The hero's instance id, -1 until one is set.</summary>
        private static long _heroId = -1;
        /// <summary>What the hooked calls are measured into.</summary>
        private static Measurer? _measurer;
        /// <summary>The crafting recipes for measuring the furniture that preview them.</summary>
        private static RecipeSites? _recipes;
        /// <summary>The open cost calls, innermost last.</summary>
        private static List<Frame> Frames { get; } = new();
        /// <summary>The recommend choice read for each furniture.</summary>
        private static BriefChoices Briefs { get; } = new();
        /// <summary>Whether tracing is on.</summary>
        private static bool _isTracing;
        /// <summary>Whether measuring has stopped, for the game's running session once one hook fails.</summary>
        private static int _isDormant;
        /// <summary>Whether the crafting table's hooks have stopped, so a failure there is logged once.</summary>
        private static int _isBriefDormant;
        /// <summary>Whether an end-of-use reward is being paid out right now.</summary>
        private static int _isRewardOpen;
        /// <summary>The stat a fill is raising while it runs, per thread.</summary>
        [ThreadStatic] private static AttrName? _fillingAttr;
        /// <summary>One furniture's crafting preview while the game is still making its key, per thread.</summary>
        [ThreadStatic] private static (Config_Item Product, string Preview)? _pendingBrief;
        /// <summary>Sets the hero whose stat changes are measured.</summary>
        public static void SetHero(long id)
        {
            // Interlocked keeps the 64-bit id whole when game threads read it while it is being
            // written, and IsHero and HeroActions read it back the same way.
            System.Threading.Interlocked.Exchange(ref _heroId, id);
        }
        /// <summary>
        /// Installs every hook and first records the measurer, recipe sites and log sinks the hooks
        /// use, so they are in place as soon as a hook goes live. It returns false only when one of
        /// the core stat or action hooks cannot be installed. The crafting hooks are optional, so
        /// their failure is only logged.
        /// </summary>
        public static bool Apply(Harmony harmony, Measurer measurer, RecipeSites recipes, Action<string> log,
            Action<string>? trace)
        {
            _measurer = measurer;
            _recipes = recipes;
            _log = log;
            _trace = trace ?? delegate { };
            // Tracing is on exactly when a trace sink is given. Without one, AfterCost drops calls
            // that cannot count early, and NoteBrief never builds its trace text.
            _isTracing = trace != null;
            try
            {
                // The cost hook is a prefix and postfix pair, so a frame is open before the game
                // raises its change event and is closed afterwards. The argument list picks one
                // overload.
                Patch(harmony, typeof(AttributeComponent), nameof(AttributeComponent.CostAttrValue),
                    [typeof(AttrName), typeof(float), typeof(long), typeof(EffectArgsType),
                     typeof(bool), typeof(bool), typeof(VitalityChangeSourceType), typeof(int)],
                    nameof(BeforeCost), nameof(AfterCost));
                // SeeChange runs as a prefix, so the change is read before the game handles it,
                // while the cost call that fired it still has its frame open.
                Patch(harmony, typeof(BTEffectManager), nameof(BTEffectManager.TriggerAttrChange),
                    [typeof(long), typeof(AttrName), typeof(float), typeof(float), typeof(float), typeof(long)],
                    nameof(SeeChange));
                Patch(harmony, typeof(ActionComponent), nameof(ActionComponent.PlayAction),
                    null, nameof(BeforePlay));
                Patch(harmony, typeof(ActionComponent), nameof(ActionComponent.RemoveActionCall),
                    null, nameof(BeforeRemove), nameof(AfterRemove));
                Patch(harmony, typeof(ActionManager), nameof(ActionManager.TryExecuteFurnitureFuncReward),
                    null, nameof(BeforeReward), nameof(AfterReward));
                // The fill hooks bracket the effect's Run, so the cost call it makes on the same
                // thread can be marked as a fill-to.
                Patch(harmony, typeof(AE_AddCostAttr_Float), nameof(AE_AddCostAttr_Float.Run),
                    null, nameof(BeforeFill), nameof(AfterFill));
                log("measuring furniture functions");
            }
            catch (Exception ex)
            {
                // Hooks installed before the failing one stay patched. Setting the dormant flag
                // makes them return early, so a partial set never measures.
                System.Threading.Interlocked.Exchange(ref _isDormant, 1);
                log("could not hook stat changes, nothing is measured and the game's estimates are shown: "
                    + ex.Message);
                return false;
            }
            try
            {
                // Each crafting hook has its own try block. A failure here leaves measuring
                // running, and only this feature falls back to the game's numbers.
                Patch(harmony, typeof(Reducer_Web_ToolTable), nameof(Reducer_Web_ToolTable.FillFurnitureBrief),
                    null, null, nameof(AfterBrief));
            }
            catch (Exception ex)
            {
                log("could not hook the crafting table's furniture previews, crafting chips keep the game's estimates: "
                    + ex.Message);
            }
            // The recipe builder is found by name and hooked only when it exists. Without it, a
            // preview seen before its key exists is never mapped.
            if (AccessTools.Method(typeof(Reducer_Web_ToolTable), "GetOrBuildRecipeStatic") != null)
            {
                try
                {
                    Patch(harmony, typeof(Reducer_Web_ToolTable), "GetOrBuildRecipeStatic",
                        null, nameof(BeforeStatic), nameof(AfterStatic));
                }
                catch (Exception ex)
                {
                    log("could not hook the crafting table's recipe list, furniture recipes keep the game's estimates: "
                        + ex.Message);
                }
            }
            return true;
        }
        /// <summary>Patches one game method, by an explicit argument list since the game has overloads.</summary>
        private static void Patch(Harmony harmony, Type type, string name, Type[]? arguments,
            string? prefix = null, string? postfix = null)
        {
            // With no argument list the method is found by name alone; callers pass null for
            // methods that have no overloads to tell apart.
            var original = arguments == null
                ? AccessTools.Method(type, name)
                : AccessTools.Method(type, name, arguments);
            if (original == null)
            {
                // Throwing lets Apply's catch treat a renamed or removed game method like any
                // other patching failure.
                throw new MissingMethodException(type.Name + "." + name);
            }
            // The prefix and postfix are found by name on this class, and Harmony binds their
            // parameters, such as __instance, __state and __result, by name.
            _ = harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(MeasureHooks), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(MeasureHooks), postfix));
        }
        /// <summary>Whether measuring has stopped, for the game's running session once one hook fails.</summary>
        private static bool IsDormant => System.Threading.Volatile.Read(ref _isDormant) != 0;
        /// <summary>Whether an instance is the measured hero.</summary>
        private static bool IsHero(long id)
        {
            return id == System.Threading.Interlocked.Read(ref _heroId);
        }
        /// <summary>Opens a pairing frame and remembers which stat was being raised, if one was.</summary>
        private static void BeforeCost(AttributeComponent __instance, AttrName attrName, out Frame? __state)
        {
            // __state is set first so the postfix always gets a defined value. A null there means
            // no frame was opened, and the postfix then does nothing.
            __state = null;
            if (IsDormant)
            {
                return;
            }
            try
            {
                // Only the hero's own attribute component opens frames, so other agents' cost
                // calls pass through untouched.
                if (!IsHero(__instance.ownerInstanceId))
                {
                    return;
                }
                // The fill mark is used by the first cost call on the same stat after BeforeFill
                // and is cleared at once. For example, a fill followed by two cost calls on its
                // stat marks only the first one.
                var fillTo = _fillingAttr == attrName;
                if (fillTo)
                {
                    _fillingAttr = null;
                }
                var frame = new Frame(attrName, fillTo);
                lock (Gate)
                {
                    // When 16 frames are open at once, all of them are dropped before the new one
                    // is pushed. Their postfixes still run, but Remove finds nothing and no change
                    // can reach those frames any more, so they pass on a null change.
                    if (Frames.Count >= MaxDepth)
                    {
                        Frames.Clear();
                    }
                    Frames.Add(frame);
                }
                __state = frame;
            }
            catch (Exception ex)
            {
                Fail("before a stat change", ex);
            }
        }
        /// <summary>Pairs the finished cost call with the change it fired, then reads it across.</summary>
        private static void AfterCost(AttributeComponent __instance, AttrName attrName, float value, long targetInstanceId,
            EffectArgsType argsType, bool isDependency, VitalityChangeSourceType sourceType, int configId,
            Frame? __state)
        {
            if (__state == null)
            {
                return;
            }
            try
            {
                lock (Gate)
                {
                    // The frame is removed before the dormant check, so a frame opened before a
                    // failure never stays on the stack. Remove does nothing when the stack was
                    // cleared in the meantime.
                    Frames.Remove(__state);
                }
                if (IsDormant || _measurer == null)
                {
                    return;
                }
                // Calls that may not count are still closed here so the pairing stays right, and are only
                // passed on for the trace.
                var mayCount = MayCount(argsType, isDependency, sourceType);
                if (!mayCount && !_isTracing)
                {
                    return;
                }
                // A call that cannot count skips the game lookups: it carries 0 for the max, the
                // action id and the function id, and -1 for the time.
                var action = mayCount ? CurrentAction() : null;
                var call = new CostCall(
                    attrName.ToString(), GameModifiers.StatOf(attrName), value, targetInstanceId,
                    argsType.ToString(), argsType == EffectArgsType.Cost, isDependency,
                    sourceType.ToString(), sourceType == VitalityChangeSourceType.SkillCost,
                    configId, __state.Change,
                    mayCount ? MaxOf(__instance, attrName) : 0f,
                    action?.ActionId ?? 0, action?.MatchedFuncId ?? 0,
                    mayCount ? GameSeconds() : -1, __state.IsFillTo);
                // The measurer is only ever called under Gate, which also guards the frame stack,
                // so measurer calls from different hooks never overlap.
                lock (Gate)
                {
                    _measurer.Cost(call);
                }
            }
            catch (Exception ex)
            {
                Fail("after a stat change", ex);
            }
        }
        /// <summary>Reads a stat change across to the innermost open cost call for that stat.</summary>
        private static void SeeChange(long ownerId, AttrName attrName, float addValue, float curValue,
            float resultValue)
        {
            if (IsDormant || !IsHero(ownerId))
            {
                return;
            }
            try
            {
                lock (Gate)
                {
                    // The search runs from the innermost frame outward and fills only a frame that
                    // has no change yet. For example, with an outer and an inner frame open on the
                    // same stat, the first change goes to the inner one; once that closes, the
                    // next change goes to the outer one.
                    for (var i = Frames.Count - 1; i >= 0; i--)
                    {
                        if (Frames[i].Attr == attrName && Frames[i].Change == null)
                        {
                            Frames[i].Change = new StatChange(addValue, curValue, resultValue);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fail("reading a stat change", ex);
            }
        }
        /// <summary>Sees a use start and opens its measuring.</summary>
        private static void BeforePlay(ActionComponent __instance, long targetId, Config_Action config)
        {
            if (IsDormant || _measurer == null)
            {
                return;
            }
            try
            {
                // A null config is skipped, because the use start is built from its id and
                // duration.
                if (!IsHero(__instance.ownerInstanceId) || config == null)
                {
                    return;
                }
                var current = CurrentAction();
                _trace($"play config={config.ID} during={config.During} current action={current?.ActionId ?? 0} matched func={current?.MatchedFuncId ?? 0} target={targetId}");
                // The matched function and parent id come from the hero's current action as read
                // before PlayAction runs, and are 0 when there is none. The fourth flag is
                // config.During below zero, passed as is.
                var start = new UseStart(
                    config.ID, targetId,
                    current?.MatchedFuncId ?? 0, config.During < 0f,
                    GameSeconds(), current?.ParentId ?? 0);
                // A new action means the previous reward was paid already.
                System.Threading.Interlocked.Exchange(ref _isRewardOpen, 0);
                lock (Gate)
                {
                    _measurer.Play(start);
                }
            }
            catch (Exception ex)
            {
                Fail("at the start of an action", ex);
            }
        }
        /// <summary>Remembers which action is ending, before the game breaks its parent chain.</summary>
        private static void BeforeRemove(ActionComponent __instance, out Removing? __state)
        {
            __state = null;
            if (IsDormant)
            {
                return;
            }
            try
            {
                if (IsHero(__instance.ownerInstanceId))
                {
                    // The parent id must be read in this prefix, because the end breaks the parent
                    // chain. A missing config gives action id -1, and a missing current action
                    // gives press 0, which PressGoesOn treats as not going on.
                    __state = new Removing(__instance.ActionConfig?.ID ?? -1, CurrentAction()?.ParentId ?? 0);
                }
            }
            catch (Exception ex)
            {
                Fail("at the end of an action", ex);
            }
        }
        /// <summary>Sees a use end, and whether an action is set to go on soon enough to keep the measuring.</summary>
        private static void AfterRemove(long btArgsId, bool forceBroken, Removing? __state)
        {
            if (__state == null || IsDormant || _measurer == null)
            {
                return;
            }
            try
            {
                // A broken action does not go on.
                var pressGoesOn = !forceBroken && PressGoesOn(__state.Press);
                _trace($"remove action={__state.ActionId} args={btArgsId} broken={forceBroken} press={__state.Press} press goes on={pressGoesOn}");
                lock (Gate)
                {
                    // End receives the game time at removal and whether a queued action continues
                    // under the same parent.
                    _measurer.End(__state.ActionId, forceBroken, GameSeconds(), pressGoesOn);
                }
            }
            catch (Exception ex)
            {
                Fail("at the end of an action", ex);
            }
        }
        /// <summary>Opens the site's account right at a use's end-of-use reward.</summary>
        private static void BeforeReward(AgentAction action, long agentId, out bool __state)
        {
            __state = false;
            if (IsDormant || _measurer == null)
            {
                return;
            }
            try
            {
                if (action == null || !IsHero(agentId))
                {
                    return;
                }
                // The site pairs the furniture's config id, which is 0 when the target is not
                // furniture, with the function the action matched.
                var site = new MeasureSite(FurnitureOf(action.TargetId), action.MatchedFuncId);
                lock (Gate)
                {
                    _measurer.OpenReward(action.ActionId, site);
                }
                // Raising the flag after OpenReward lets MayCount admit a skill's success calls
                // while the reward pays out.
                System.Threading.Interlocked.Exchange(ref _isRewardOpen, 1);
                // __state true tells the postfix that an account was opened here and must be
                // closed.
                __state = true;
            }
            catch (Exception ex)
            {
                Fail("before an end-of-use reward", ex);
            }
        }
        /// <summary>Closes the reward account whether or not the game paid it out.</summary>
        private static void AfterReward(bool __state)
        {
            if (!__state)
            {
                return;
            }
            // The flag is lowered before the dormant check, so it never stays up after a failure.
            System.Threading.Interlocked.Exchange(ref _isRewardOpen, 0);
            if (IsDormant || _measurer == null)
            {
                return;
            }
            try
            {
                lock (Gate)
                {
                    _measurer.CloseReward();
                }
            }
            catch (Exception ex)
            {
                Fail("after an end-of-use reward", ex);
            }
        }
        /// <summary>Remembers which attribute a fill is raising, for the fill-to record inside its cost call.</summary>
        private static void BeforeFill(AE_AddCostAttr_Float __instance)
        {
            if (IsDormant)
            {
                return;
            }
            try
            {
                // A MaxValue of -1 marks no stat. Otherwise the effect's NameAttr is kept on this
                // thread for BeforeCost to match.
                _fillingAttr = __instance.MaxValue == -1 ? null : __instance.NameAttr;
            }
            catch (Exception ex)
            {
                Fail("before a fill effect", ex);
            }
        }
        /// <summary>
        /// Clears the fill mark after every fill, so a fill whose cost call never came cannot mark
        /// a later cost call on the same thread.
        /// </summary>
        private static void AfterFill()
        {
            _fillingAttr = null;
        }
        /// <summary>
        /// Records one preview string under the key the game returns with it.
        /// When the key is not made yet, the preview is left for the recipe builder on the same thread.
        /// </summary>
        private static void AfterBrief(Config_Item productConfig, Data_Web_ToolTable_Recipe recipeData)
        {
            if (System.Threading.Volatile.Read(ref _isBriefDormant) != 0 || _recipes == null)
            {
                return;
            }
            try
            {
                // Both values are read null-safely. A missing preview becomes the empty string,
                // which NoteBrief never maps.
                var key = recipeData?.RecipeKey?.Value;
                var preview = recipeData?.ProductAttrDelta?.Value ?? "";
                if (string.IsNullOrEmpty(key))
                {
                    // The key is written later, so this is remembered for the builder on the same thread
                    // to finish with.
                    _pendingBrief = (productConfig, preview);
                }
                else
                {
                    NoteBrief(key, productConfig, preview);
                }
            }
            catch (Exception ex)
            {
                StopBriefs(ex);
            }
        }
        /// <summary>
        /// Clears any pending preview before the recipe builder runs, so a preview left from an
        /// earlier call that never got a key is not attached to this recipe.
        /// </summary>
        private static void BeforeStatic()
        {
            _pendingBrief = null;
        }
        /// <summary>
        /// Maps the pending preview under the key the builder returned. The positional pattern also
        /// fails when nothing is pending, so a builder call with no preview seen on its thread
        /// changes nothing.
        /// </summary>
        private static void AfterStatic(RecipeStaticInfo __result)
        {
            if (System.Threading.Volatile.Read(ref _isBriefDormant) != 0 || _recipes == null
                || _pendingBrief is not var (productConfig, preview))
            {
                return;
            }
            // The pending preview is consumed before mapping, so it is used at most once even if
            // mapping throws.
            _pendingBrief = null;
            try
            {
                if (!string.IsNullOrEmpty(__result?.RecipeKey))
                {
                    NoteBrief(__result.RecipeKey, productConfig, preview);
                }
            }
            catch (Exception ex)
            {
                StopBriefs(ex);
            }
        }
        /// <summary>Stops the crafting hooks once, so their failures are not repeated every session.</summary>
        private static void StopBriefs(Exception ex)
        {
            // Interlocked.Exchange returns the old flag, so only the first failing crafting hook
            // logs. Later ones find the hooks dormant.
            if (System.Threading.Interlocked.Exchange(ref _isBriefDormant, 1) == 0)
            {
                _log("crafting previews stopped after an error, crafting chips keep the game's estimates "
                    + "(reported once): " + ex);
            }
        }
        /// <summary>Writes or drops one furniture's preview mapping.</summary>
        private static void NoteBrief(string recipeKey, Config_Item productConfig, string preview)
        {
            // Products with no target furniture, meaning 0 or below, are neither mapped nor
            // forgotten.
            var furniture = productConfig?.TargetFurnitureID ?? 0;
            if (furniture <= 0 || _recipes == null)
            {
                return;
            }
            var choice = ChoiceFor(furniture);
            // A mapping needs the chosen function's own preview text to equal the game's non-empty
            // preview exactly. For example, a chosen function whose preview differs by one
            // character is forgotten rather than mapped.
            var match = choice.Func is { } func && preview.Length > 0 && func.Preview == preview;
            lock (Gate)
            {
                if (match && choice.Func is { } chosen)
                {
                    _recipes.Note(recipeKey, new RecipeSite(
                        new MeasureSite(furniture, chosen.Id), preview));
                }
                else
                {
                    // A recommend choice that disagrees with the game's preview is not trusted, so the
                    // game's number stays.
                    _recipes.Forget(recipeKey);
                }
            }
            if (!_isTracing)
            {
                return;
            }
            var outcome = match ? "mapped"
                : choice.Func == null ? "none"
                : "mismatch, game shows " + preview;
            _trace($"recipe key={recipeKey} item={productConfig?.ID ?? 0} furniture={furniture} slot={choice.SlotType} func={choice.Func?.Id ?? 0} preview={choice.Func?.Preview ?? ""} -> {outcome}");
        }
        /// <summary>
        /// Which function of a furniture a recipe preview was built from, by the game's own recommend rule.
        /// Cached per config collection, so a replaced collection is read again.
        /// </summary>
        private static BriefChoice ChoiceFor(int furnitureId)
        {
            // Config reads go through the game's existing config manager. With no manager or
            // furniture table, the empty choice is returned and nothing is cached.
            var configs = GameSingleton.Existing<ConfigManager>();
            var dict = configs?._Config_Furniture_Dict;
            if (configs == null || dict == null)
            {
                return default;
            }
            // The lookup key includes the table's native pointer, so a table replaced at a new
            // address misses and is read again.
            if (Briefs.TryGet(dict.Pointer.ToInt64(), furnitureId, out var cached))
            {
                return cached;
            }
            BriefChoice chosen;
            // An unknown furniture id also stores the empty choice.
            if (!dict.TryGetValue(furnitureId, out var furniture) || furniture == null)
            {
                chosen = default;
            }
            else
            {
                // BriefFunc.Choose picks among the functions by the furniture's slot type, from a
                // list kept in config order with nulls in place.
                chosen = new BriefChoice(true, furniture.SlotType, BriefFunc.Choose(furniture.SlotType, FuncsOf(configs, furniture)));
            }
            Briefs.Put(furnitureId, chosen);
            return chosen;
        }
        /// <summary>A furniture's functions in order, null where the config has no such function.</summary>
        private static List<FurnitureFunc?> FuncsOf(ConfigManager configs, Config_Furniture furniture)
        {
            var funcs = new List<FurnitureFunc?>();
            var list = furniture.FurnitureFunc;
            var funcDict = configs._Config_FurnitureFunc_Dict;
            if (list == null || funcDict == null)
            {
                return funcs;
            }
            for (var i = 0; i < list.Count; i++)
            {
                // An id missing from the function table adds null instead of being skipped, so
                // each entry keeps its position in the furniture's list.
                funcs.Add(funcDict.TryGetValue(list[i], out var f) && f != null
                    ? new FurnitureFunc(f.ID, f.RecommendWeight, f.PreviewAttrDelta) : null);
            }
            return funcs;
        }
        /// <summary>Decides whether a finished cost call counts toward the measuring.</summary>
        /// <remarks>
        /// A dependency never counts. A skill's cost counts, and a skill's success counts only while an
        /// end-of-use reward is open.
        /// </remarks>
        private static bool MayCount(EffectArgsType argsType, bool isDependency, VitalityChangeSourceType sourceType)
        {
            if (isDependency)
            {
                return false;
            }
            if (argsType == EffectArgsType.Cost && sourceType == VitalityChangeSourceType.SkillCost)
            {
                return true;
            }
            // For example, a success from a skill counts while BeforeReward has the flag up, and
            // is dropped once AfterReward or a new action lowers it.
            return argsType == EffectArgsType.Success && sourceType == VitalityChangeSourceType.Skill
                && System.Threading.Volatile.Read(ref _isRewardOpen) != 0;
        }
        /// <summary>The hero's current action, or null between actions.</summary>
        private static AgentAction? CurrentAction()
        {
            return HeroActions()?.CurrentAction;
        }
        /// <summary>The hero's action source, or null while there is none.</summary>
        private static AgentActionSource? HeroActions()
        {
            // The hero id is read fresh on each call, so a SetHero change applies at once.
            return GameSingleton.Existing<BattleLogicWorld>()?._ActionManager?.GetActionSource(
                System.Threading.Interlocked.Read(ref _heroId));
        }
        /// <summary>Whether an action is set to go on soon enough to keep the measuring open.</summary>
        private static bool PressGoesOn(long press)
        {
            if (press <= 0)
            {
                return false;
            }
            var source = HeroActions();
            var all = source?.ActionList;
            // Going on needs the ended action to have left no current action, and a non-empty
            // queue.
            if (source == null || source.CurrentAction != null || all == null || all.Count == 0)
            {
                return false;
            }
            // Only the head of the queue is checked. For example, a press of 42 goes on when the
            // next queued action's ParentId is 42, and not when the head has another parent, even
            // if a later entry matches.
            var next = all[0];
            return next != null && next.ParentId == press;
        }
        /// <summary>Which furniture an action is set on, from its target.</summary>
        private static int FurnitureOf(long targetId)
        {
            // A target that is not a Furniture agent, or having no world, gives 0.
            return GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetAgent(targetId)
                ?.TryCast<Furniture>()?.AgentConfigId ?? 0;
        }
        /// <summary>The game's running time, -1 while there is no world.</summary>
        private static int GameSeconds()
        {
            return GameSingleton.Existing<BattleLogicWorld>()?._GameTimeManager?.GetTotalSeconds() ?? -1;
        }
        /// <summary>The maximum one instance has for an attribute, 0 if it has no such maximum.</summary>
        private static float MaxOf(AttributeComponent attributes, AttrName attrName)
        {
            // MaxAttrValueDic maps a stat to the attribute holding its maximum, and that
            // attribute's total is read from this instance.
            var pairs = AttributeComponent.MaxAttrValueDic;
            return pairs != null && pairs.TryGetValue(attrName, out var max)
                ? attributes.GetTotalValue_Int(max) : 0f;
        }
        /// <summary>Stops measuring for the running session after the first failure, and says why once.</summary>
        private static void Fail(string where, Exception ex)
        {
            // Exchange returns the previous flag, so only the first failure clears the frames and
            // logs. Every later hook sees IsDormant and returns early.
            if (System.Threading.Interlocked.Exchange(ref _isDormant, 1) != 0)
            {
                return;
            }
            lock (Gate)
            {
                Frames.Clear();
            }
            _log($"measuring stopped after an error {where}; the game's estimates are shown from now on (reported once): {ex}");
        }
        /// <summary>What one touch on an attribute wrote down, matched to the change that carries it.</summary>
        private sealed class Frame
        {
            /// <summary>
            /// Frames are compared by reference when removed, so two open calls on the same stat
            /// never remove each other's frame.
            /// </summary>
            public Frame(AttrName attr, bool isFillTo)
            {
                Attr = attr;
                IsFillTo = isFillTo;
            }
            /// <summary>The attribute the touch is on.</summary>
            public AttrName Attr { get; }
            /// <summary>Whether a fill is raising it inside this cost call.</summary>
            public bool IsFillTo { get; }
            /// <summary>The matched change, read through onto this one.</summary>
            public StatChange? Change { get; set; }
        }
        /// <summary>A use's end, remembered from before the game breaks its parent chain.</summary>
        private sealed class Removing
        {
            public Removing(int actionId, long press)
            {
                ActionId = actionId;
                Press = press;
            }
            /// <summary>The ending action's id.</summary>
            public int ActionId { get; }
            /// <summary>The parent of the current action when it ends.</summary>
            public long Press { get; }
        }
    }
}
