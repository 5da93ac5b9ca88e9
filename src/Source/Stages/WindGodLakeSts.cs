/*
 * Registers the StS-map variant of WindGodLake; its behaviour comes entirely from StSStageBase
 * specialised with the game's stage.
 */
using LBoL.Presentation.UI;
using LBoLEntitySideloader;
using LBoL.EntityLib.Stages.NormalStages;
using LBoL.ConfigData;
using LBoLEntitySideloader.Attributes;
using LBoLEntitySideloader.Entities;
using LBoLEntitySideloader.Resource;
using HarmonyLib;
using LBoL.Core;

namespace StsMap.Source.Stages
{
    [EntityLogic(typeof(WindGodLakeStsDef))]
    public sealed class WindGodLakeSts : StSStageBase<WindGodLake>
    {
    }
}
