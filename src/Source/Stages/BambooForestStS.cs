/*
 * Registers a sideloaded stage: its definition builds the stage config that ties the id to four
 * stage events and the layout, and the logic class, built on StSStageBase over BambooForest, is
 * bound to that definition.
 */
using LBoL.Base;
using LBoL.ConfigData;
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Core.Stories;
using LBoL.EntityLib.Stages.NormalStages;
using LBoLEntitySideloader;
using LBoLEntitySideloader.Attributes;
using LBoLEntitySideloader.Entities;

namespace StsMap.Source.Stages
{
    public sealed class BambooForestStSDef : StageTemplate
    {
        public override IdContainer GetId() => nameof(BambooForestStS);

        public override StageConfig MakeConfig()
        {
            // Stage1, Stage2 and Stage3 sit at positions 1, 6 and 11 of a Length of 16, five
            // apart.
            return new StageConfig(
            MainName: nameof(BambooForestStS),
            Stage0Event: nameof(BambooForest0),
            Stage1Event: nameof(BambooForest1),
            Stage1: 1,
            Stage2Event: nameof(BambooForest2),
            Stage2: 6,
            Stage3Event: nameof(BambooForest3),
            Stage3: 11,
            EmptyEvent: BlackPattern.Id,
            Length: 16);
        }
    }

    /// <summary>
    /// The attribute links this class to the definition above, whose GetId returns this class's
    /// name.
    /// </summary>
    [EntityLogic(typeof(BambooForestStSDef))]
    public sealed class BambooForestStS : StSStageBase<BambooForest>
    {
    }
}
