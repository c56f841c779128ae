/*
 * Checks the sending-side record that decides when an entity's descriptive info goes out: on first
 * sight, again after RefreshTicks, and whenever its hash changes. BeginTry and Rollback undo the
 * decisions made during an abandoned attempt. It then checks that the receiving-side cache applies
 * stored info onto a snapshot entity.
 */
using Cross_platform.Net;
using Cross_platform.Sim.Core;
using Xunit;

namespace Cross_platform.Net.Tests;

public class EntityInfoTests
{
    [Fact]
    public void InfoIsResentOnRefreshAndHashChangeAndARollbackForgetsTheSend()
    {
        var sent = new EntityInfoSent();
        var e = new SnapshotEntity { Id = 3, Kind = EntityKind.Monster, Name = "Boar", MaxHp = 10 };
        int hash = EntityInfo.HashOf(e);

        Assert.True(sent.ShouldSend(3, hash, 0));
        // The same hash one tick short of the refresh interval is not resent.
        Assert.False(sent.ShouldSend(3, hash, EntityInfoSent.RefreshTicks - 1));
        Assert.True(sent.ShouldSend(3, hash, EntityInfoSent.RefreshTicks));
        // Changing Archetype changes the hash, so the next check sends at once.
        e.Archetype = 1;
        Assert.True(sent.ShouldSend(3, EntityInfo.HashOf(e), EntityInfoSent.RefreshTicks + 1));
        int changed = EntityInfo.HashOf(e);

        // Decisions after BeginTry are undone by Rollback: entity 4 counts as unseen again, and
        // entity 3 returns to the changed hash recorded at RefreshTicks + 1, so that hash needs no
        // resend.
        sent.BeginTry();
        Assert.True(sent.ShouldSend(4, 1, 40));
        Assert.True(sent.ShouldSend(3, hash, 40));
        sent.Rollback();
        Assert.True(sent.ShouldSend(4, 1, 41));
        Assert.False(sent.ShouldSend(3, changed, 41));

        var cache = new EntityInfoCache();
        // MaxHp is passed as the whole number 5 and lands on the entity as 5f.
        cache.Set(3, new EntityInfo(EntityKind.Npc, Faction.Neutral, 0, 0, 0, 1, 5, 0, "Smith", 0));
        Assert.True(cache.TryGet(3, out var info));
        var target = new SnapshotEntity { Id = 3 };
        info.ApplyTo(ref target);
        Assert.Equal(("Smith", EntityKind.Npc, 5f), (target.Name, target.Kind, target.MaxHp));
    }
}
