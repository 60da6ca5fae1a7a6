/*
 * After a map's data is processed, this hooks GardaRio levels. When the area SID matches,
 * OnLevelBegin is set to add a ThroughFlyFeatherController to every level, and also a
 * ThroughMusicAmbienceHandler in Normal mode. Init returns no element handlers, so only End does
 * any work.
 */
using Celeste.Mod.GardaRio;
using System.Collections.Generic;

namespace Celeste.Mod.RivalContest2026.SD46;

internal sealed class SD46MapDataProcessor : EverestMapDataProcessor {
    public override Dictionary<string, System.Action<BinaryPacker.Element>> Init() {
        return null;
    }

    public override void Reset() { }

    public override void End() {
        AreaData data = Context.AreaData;
        if (data is { SID: GardaRioModule.AreaSID }) {
            // The assignment replaces any OnLevelBegin delegate already set on the area data.
            data.OnLevelBegin = level => {
                level.Add(new ThroughFlyFeatherController());
                if (level.Session.Area.Mode == AreaMode.Normal) {
                    level.Add(new ThroughMusicAmbienceHandler());
                }
            };
        }
    }
}
