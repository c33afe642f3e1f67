/*
 * Stand-in for the game itself playing a battle: reads a scenario file (DESIGN.md "Scenario"),
 * sets up ConstantConfig, Battle_Main.Instance with its Battle_Handler and WareHouseData, then on a
 * background thread plays each round through the proxy methods, as the game's own code would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using Protodata;

namespace StandIn
{
    public sealed class Scenario
    {
        public int StartDelayMs { get; set; } = 2000;
        public int RoundGapMs { get; set; } = 300;
        public ScenarioConfig Config { get; set; } = new();
        public ScenarioHandler Handler { get; set; } = new();
        public List<ScenarioRound> Rounds { get; set; } = new();
    }

    public sealed class ScenarioConfig
    {
        public int MapId { get; set; }
        public int HeroId { get; set; }
    }

    public sealed class ScenarioHandler
    {
        public long Uuid { get; set; }
        public string? RoomUid { get; set; }
        public string? CurGameUid { get; set; }
        public int GameMatchMapId { get; set; }
    }

    public sealed class ScenarioRound
    {
        public int RoomId { get; set; }
        public int MapId { get; set; }
        public List<ScenarioItem> Items { get; set; } = new();
        public List<ScenarioSkill> Skills { get; set; } = new();
    }

    public sealed class ScenarioItem
    {
        public long Uuid { get; set; }
        public int ItemId { get; set; }
        public List<int> Size { get; set; } = new();
        public int Rank { get; set; }
        public int Pos { get; set; }
        public int Rotate { get; set; }
        public int Price { get; set; }
        public List<int> ItemTypes { get; set; } = new();
    }

    public sealed class ScenarioSkill
    {
        public bool Async { get; set; }
        public int SkillCid { get; set; }
        public int HeroCid { get; set; }
        public int MapCid { get; set; }
        public int ItemCid { get; set; }
        public int CastRound { get; set; }
        public int HitItemTotalPrice { get; set; }
        public List<int> HitItemTypes { get; set; } = new();
        public List<int> HitItemQualities { get; set; } = new();
        public List<ScenarioBox> Boxes { get; set; } = new();
    }

    public sealed class ScenarioBox
    {
        public int BoxId { get; set; }
        public long ItemUid { get; set; }
        public int ItemCid { get; set; }
        public int ItemSlotType { get; set; }
        public List<int> ItemTypes { get; set; } = new();
        public int Quality { get; set; }
        public int Price { get; set; }
        public int BoxIndex { get; set; }
    }

    public static unsafe class ScenarioRunner
    {
        /// <summary>
        /// Registers the runtime, sets up the game objects from the scenario file and starts the
        /// background thread that plays the rounds. Returns once Battle_Main.Instance is set.
        /// </summary>
        public static void Start(string scenarioPath)
        {
            var scenario = JsonSerializer.Deserialize<Scenario>(File.ReadAllText(scenarioPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                ?? throw new InvalidDataException("empty scenario: " + scenarioPath);

            GameRuntime.EnsureRegistered();
            ConstantConfig.temporary_user_Mapid = scenario.Config.MapId;
            ConstantConfig.temporary_user_Heroid = scenario.Config.HeroId;

            var handler = new Battle_Handler(GameRuntime.NewObject(GameRuntime.BattleHandlerClass))
            {
                uuid = scenario.Handler.Uuid,
                roomUid = scenario.Handler.RoomUid,
                CurGameUid = scenario.Handler.CurGameUid,
                gameMatchMapId = scenario.Handler.GameMatchMapId,
            };
            var wareHouse = new WareHouseData(GameRuntime.NewObject(GameRuntime.WareHouseDataClass));
            IntPtr items = GameRuntime.NewList(false);
            *(IntPtr*)(wareHouse.Pointer + 0x10) = items;
            *(IntPtr*)(handler.Pointer + 0xE0) = items;

            var main = new Battle_Main(GameRuntime.NewObject(GameRuntime.BattleMainClass)) { handler = handler, wareHouse = wareHouse };
            Battle_Main.Instance = main;

            var thread = new Thread(() => Play(scenario, main)) { IsBackground = true, Name = "game-stand-in-player" };
            thread.Start();
        }

        private static void Play(Scenario scenario, Battle_Main main)
        {
            try
            {
                Thread.Sleep(Math.Max(0, scenario.StartDelayMs));
                var handler = main.handler!;
                var wareHouse = main.wareHouse!;
                for (int i = 0; i < scenario.Rounds.Count; i++)
                {
                    var round = scenario.Rounds[i];
                    handler.EnterRound(round.RoomId, round.MapId);
                    var msg = new Il2CppObjectBase(GameRuntime.NewObject(GameRuntime.ObjectClass));
                    if (i == 0) handler.OnEnterBattle(msg);
                    handler.S2C_OnRoundStart(msg);
                    foreach (var item in round.Items)
                        wareHouse.AddItem(BuildItem(item));
                    main.OnBattleItemSync(wareHouse.items!);
                    foreach (var skill in round.Skills)
                    {
                        var data = BuildSkill(skill);
                        if (skill.Async) handler.DealSkillDataAsync(data);
                        else handler.DealSkillData(data);
                    }
                    Thread.Sleep(Math.Max(0, scenario.RoundGapMs));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[game stand-in] scenario failed: " + ex);
            }
        }

        private static BattleGridItemData BuildItem(ScenarioItem s)
        {
            return new BattleGridItemData(GameRuntime.NewObject(GameRuntime.BattleGridItemDataClass))
            {
                uuid = s.Uuid,
                itemId = s.ItemId,
                size = new Il2CppSystem.Collections.Generic.List<int>(GameRuntime.NewIntList(s.Size)),
                rank = s.Rank,
                pos = s.Pos,
                rotate = s.Rotate,
                sizeCount = s.Size.Count,
                price = s.Price,
                itemType = new Il2CppSystem.Collections.Generic.List<int>(GameRuntime.NewIntList(s.ItemTypes)),
            };
        }

        private static GameSkillData BuildSkill(ScenarioSkill s)
        {
            IntPtr boxes = GameRuntime.NewList(false);
            foreach (var b in s.Boxes)
            {
                IntPtr box = GameRuntime.NewObject(GameRuntime.BoxInfoDataClass);
                *(int*)(box + 0x18) = b.BoxId;
                *(long*)(box + 0x20) = b.ItemUid;
                *(int*)(box + 0x28) = b.ItemCid;
                *(int*)(box + 0x2C) = b.ItemSlotType;
                *(IntPtr*)(box + 0x30) = GameRuntime.NewIntList(b.ItemTypes);
                *(int*)(box + 0x38) = b.Quality;
                *(int*)(box + 0x3C) = b.Price;
                *(int*)(box + 0x40) = b.BoxIndex;
                GameRuntime.ListAdd(boxes, (long)box, 8);
            }
            IntPtr p = GameRuntime.NewObject(GameRuntime.GameSkillDataClass);
            *(int*)(p + 0x18) = s.SkillCid;
            *(int*)(p + 0x1C) = s.HeroCid;
            *(int*)(p + 0x20) = s.MapCid;
            *(int*)(p + 0x24) = s.ItemCid;
            *(int*)(p + 0x30) = s.CastRound;
            *(IntPtr*)(p + 0x38) = boxes;
            *(int*)(p + 0x58) = s.HitItemTotalPrice;
            *(IntPtr*)(p + 0x60) = GameRuntime.NewIntList(s.HitItemTypes);
            *(IntPtr*)(p + 0x68) = GameRuntime.NewIntList(s.HitItemQualities);
            return new GameSkillData(p);
        }
    }
}
