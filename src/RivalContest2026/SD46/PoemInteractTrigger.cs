/*
 * A rectangular interaction zone places a talk prompt. When the player interacts, it adds a poem
 * cutscene for the configured index, which defaults to 0.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

[CustomEntity("RivalsContest2026/SD46/PoemInteractTrigger")]
public sealed class PoemInteractTrigger : Entity {
    public readonly TalkComponent Talker;
    private readonly int index;

    public PoemInteractTrigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
        index = data.Int("index", 0);

        // The prompt sits at the first node, made relative to the entity, or at the top middle
        // when there are no nodes. A 32-wide zone with no nodes gives (16, 0).
        Vector2 talkPosition = data.Nodes.Length > 0 ? data.Nodes[0] - data.Position : new Vector2(data.Width / 2, 0);
        // PlayerMustBeFacing is false so the player can interact while facing either way.
        Add(Talker = new TalkComponent(
            new Rectangle(0, 0, data.Width, data.Height), talkPosition, OnTalk
        ) { PlayerMustBeFacing = false });
    }

    public void OnTalk(Player player) {
        Scene.Add(new CS_SD46_Poem(player, index));
    }
}
