/*
 * Defines and registers a stage variant that reuses StSStageBase over the game's XuanwuRavine,
 * with its config supplied by the template.
 */
using LBoL.Core;
using LBoL.EntityLib.Stages.NormalStages;
using LBoLEntitySideloader.Entities;
using LBoLEntitySideloader;
using LBoL.ConfigData;
using LBoLEntitySideloader.Attributes;

namespace StsMap.Source.Stages
{

    public sealed class XuanwuRavineStsDef : StageTemplate
    {
        public override IdContainer GetId() => "XuanwuRavineSts";
        public override StageConfig MakeConfig()
        {
            // The first argument repeats the id returned by GetId; the remaining values are
            // positional, in the order StageConfig's constructor defines.
            return new StageConfig(
                "XuanwuRavineSts",
                "XuanwuRavine1",
                "",
                1,
                "XuanwuRavine3",
                6,
                "",
                11,
                "",
                16
            );
        }
    }

    [EntityLogic(typeof(XuanwuRavineStsDef))]
    public sealed class XuanwuRavineSts : StSStageBase<XuanwuRavine>
{}
}
