/*
 * Carries each player's limiter and jogging points across a saved and reloaded run through the
 * ProperSave assembly, which is found and hooked at runtime by reflection. Init finds the save and
 * loading types and attaches OnGather and OnLoaded to their events. OnGather writes one record per
 * player master that has limiter data, and OnLoaded reads those records into the pending list.
 * TryApply hands records to masters, by user id first and by player index second, and removes each
 * record once it is used. Every step acts only where a server is active, and pending is cleared
 * when a run is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Одно сохранение игрока: ищется по <UserId>_<SubId>, запасной вариант —
    /// по индексу игрока.
    /// </summary>
    public class SaitamaPlayerSave
    {
        /// <summary>
        /// Holds UserIdOf's result, or null when the master had no network user at save time.
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// Position in PlayerCharacterMasterController.instances at save time, used only when no
        /// record matches by UserId.
        /// </summary>
        public int Index { get; set; }
        public int Limiter { get; set; }
        public int JoggingPoints { get; set; }
    }

    /// <summary>Блок, который кладётся в сейв ProperSave.</summary>
    public class SaitamaSaveData
    {
        public List<SaitamaPlayerSave> Players { get; set; } = new List<SaitamaPlayerSave>();
    }

    /// <summary>
    /// Лимитер игрока между раундами: ProperSave объявляется мягкой
    /// зависимостью (без него мод как и раньше). Подключается через
    /// рефлексию, так что собранному модулю не нужна компиляция
    /// против его сборки: если мода нет, обработчики не регистрируются.
    /// </summary>
    public static class SaitamaSave
    {
        /// <summary>
        /// The block is stored under this key in the save's modded data and read back with the same
        /// key.
        /// </summary>
        private const string Key = "SaitamaMod.Limiter";
        private static Type loadingType;
        /// <summary>
        /// Records that are loaded but not yet applied; null before any load and after a run ends.
        /// </summary>
        private static List<SaitamaPlayerSave> pending;

        public static void Init()
        {
            try
            {
                // Matched by simple assembly name; if the assembly is not loaded, Init returns and
                // no handlers are attached.
                Assembly properSave = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "ProperSave");
                if (properSave == null) return;

                Type saveFile = properSave.GetType("ProperSave.SaveFile");
                loadingType = properSave.GetType("ProperSave.Loading");
                if (saveFile == null || loadingType == null) return;

                Subscribe(saveFile.GetEvent("OnGatherSaveData", BindingFlags.Public | BindingFlags.Static),
                    typeof(SaitamaSave).GetMethod("OnGather", BindingFlags.NonPublic | BindingFlags.Static));
                Subscribe(loadingType.GetEvent("OnLoadingEnded", BindingFlags.Public | BindingFlags.Static),
                    typeof(SaitamaSave).GetMethod("OnLoaded", BindingFlags.NonPublic | BindingFlags.Static));
                // Clearing pending at run end keeps leftover records from applying in a later run.
                Run.onRunDestroyGlobal += run => pending = null;
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("ProperSave: не удалось подключиться: " + e.Message);
            }
        }

        /// <summary>Подписать статический метод мода на событие любого типа делегата: первый аргумент передаётся как object.</summary>
        private static void Subscribe(EventInfo ev, MethodInfo target)
        {
            if (ev == null || target == null) return;
            Type type = ev.EventHandlerType;
            MethodInfo invoke = type.GetMethod("Invoke");
            // Builds a lambda with the event delegate's exact parameter list, so an Action<T>
            // event gets (T x) => OnGather((object)x). Convert boxes value types, and a
            // parameterless event passes null.
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression first = parameters.Length == 0 ? Expression.Constant(null, typeof(object))
                : Expression.Convert(parameters[0], typeof(object));
            Delegate handler = Expression.Lambda(type, Expression.Call(target, first), parameters).Compile();
            // A null target attaches the handler to the static event.
            ev.AddEventHandler(null, handler);
        }

        /// <summary>Идентификатор игрока: id сетевого пользователя и его subId.</summary>
        private static string UserIdOf(CharacterMaster master)
        {
            var pcmc = master ? master.playerCharacterMasterController : null;
            var networkUser = pcmc ? pcmc.networkUser : null;
            if (!networkUser) return null;
            var id = networkUser.id;
            // Uses the numeric value when the string id is empty, so value 123 with subId 0 gives
            // "123_0".
            string user = string.IsNullOrEmpty(id.strValue) ? id.value.ToString() : id.strValue;
            return user + "_" + id.subId;
        }

        /// <summary>Мастера игроков по порядку PlayerCharacterMasterController.instances.</summary>
        private static List<CharacterMaster> PlayerMasters()
        {
            var result = new List<CharacterMaster>();
            foreach (var pcmc in PlayerCharacterMasterController.instances)
                if (pcmc && pcmc.master) result.Add(pcmc.master);
            return result;
        }

        private static void OnGather(object target)
        {
            try
            {
                if (!NetworkServer.active) return;

                // Если target сам не словарь — берём его свойство ModdedData по имени.
                IDictionary dict = target as IDictionary;
                // Accepts either a dictionary or an object whose ModdedData property holds one;
                // anything else leaves the save untouched.
                if (dict == null && target != null)
                {
                    var prop = target.GetType().GetProperty("ModdedData");
                    if (prop != null) dict = prop.GetValue(target, null) as IDictionary;
                }
                if (dict == null) return;

                var data = new SaitamaSaveData();
                var masters = PlayerMasters();
                // Masters without SaitamaLimiterData are skipped, but i still counts them, so
                // Index matches the PlayerMasters order that TryApply uses.
                for (int i = 0; i < masters.Count; i++)
                {
                    var limiterData = masters[i].GetComponent<SaitamaLimiterData>();
                    if (!limiterData) continue;
                    data.Players.Add(new SaitamaPlayerSave
                    {
                        UserId = UserIdOf(masters[i]),
                        Index = i,
                        Limiter = limiterData.limiter,
                        JoggingPoints = limiterData.joggingPoints,
                    });
                }
                // With no records, the key is not written at all.
                if (data.Players.Count > 0) dict[Key] = data;
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("ProperSave: не удалось сохранить Limiter: " + e.Message);
            }
        }

        private static void OnLoaded(object saveFile)
        {
            try
            {
                if (!NetworkServer.active) return;

                // When the event supplies no argument, the save is read from the loading type's
                // static CurrentSave property.
                if (saveFile == null && loadingType != null)
                {
                    var prop = loadingType.GetProperty("CurrentSave", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null) saveFile = prop.GetValue(null, null);
                }
                if (saveFile == null) return;

                // Пробуем оба имени метода чтения данных мода.
                SaitamaSaveData data = null;
                foreach (var name in new[] { "TryGetModdedData", "GetModdedData" })
                {
                    // Takes the first generic, single-parameter method with this name,
                    // instantiates it for SaitamaSaveData and calls it with the key; a null or
                    // wrongly typed result falls through to the next name.
                    MethodInfo method = saveFile.GetType().GetMethods()
                        .FirstOrDefault(m => m.Name == name && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
                    if (method == null) continue;
                    data = method.MakeGenericMethod(typeof(SaitamaSaveData))
                        .Invoke(saveFile, new object[] { Key }) as SaitamaSaveData;
                    if (data != null) break;
                }
                if (data == null || data.Players == null || data.Players.Count == 0) return;

                // A copy is taken, so removals in TryApply leave the loaded data as it was.
                pending = new List<SaitamaPlayerSave>(data.Players);
                // Only masters that exist now are covered. Records for others stay pending until
                // their body's Limiter controller sets up (it calls TryApply) or the run ends.
                foreach (var master in PlayerMasters()) TryApply(master);
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("ProperSave: не удалось загрузить Limiter: " + e.Message);
            }
        }

        /// <summary>
        /// Применить сохранение к мастеру игрока: сначала ищем по
        /// идентификатору, потом по индексу. Уже применённая запись
        /// убирается из pending, так что следующему игроку не повторится.
        /// </summary>
        public static void TryApply(CharacterMaster master)
        {
            if (pending == null || pending.Count == 0 || !master || !NetworkServer.active) return;

            var masters = PlayerMasters();
            // Masters not listed among the player controllers are ignored.
            int index = masters.IndexOf(master);
            if (index < 0) return;

            string id = UserIdOf(master);
            // A UserId match wins over an index match, and records with a null UserId can match
            // only by index. With records A at index 0 and B at index 1, a player at index 1 whose
            // id matches neither record takes B.
            var save = pending.FirstOrDefault(p => p.UserId != null && p.UserId == id)
                    ?? pending.FirstOrDefault(p => p.Index == index);
            if (save == null) return;
            // Removing the record stops a later master from claiming it again by index.
            pending.Remove(save);

            var data = master.GetComponent<SaitamaLimiterData>();
            // The values go on the master, which gets the data component if it has none.
            if (!data) data = master.gameObject.AddComponent<SaitamaLimiterData>();
            data.limiter = save.Limiter;
            data.joggingPoints = save.JoggingPoints;

            var body = master.GetBody();
            var controller = body ? body.GetComponent<SaitamaLimiterController>() : null;
            // Buffs are refreshed here only when a body with the controller already exists.
            if (controller) controller.ApplyBuffs();
        }
    }
}
