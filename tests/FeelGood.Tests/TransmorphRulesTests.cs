/*
 * Checks the rules that decide whether an item may take another item's look. Kind groups armour by
 * item type and weapons by type and skill. Refusal returns the text key of the first failing
 * check. HasModel looks for an attach child on a prefab. Items are built bare from SharedData,
 * with no host.
 */
using FeelGood.Gameplay;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

namespace FeelGood.Tests
{
    public class TransmorphRulesTests
    {
        /// <summary>
        /// Sets only the type and skill, which is all that Kind reads here.
        /// </summary>
        static ItemDrop.ItemData Item(ItemType type, Skill skill = Skill.None)
            => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_skillType = skill } };

        // An item prefab: an ItemDrop, and a model child when one is named.
        static GameObject Prefab(ItemType type, Skill skill, string child)
        {
            var go = new GameObject("Look");
            go.AddComponent<ItemDrop>().m_itemData = Item(type, skill);
            // The child goes directly under the root, where HasModel looks.
            if (child != null) new GameObject(child).transform.SetParent(go.transform);
            return go;
        }

        /// <summary>
        /// Armour yields armor:Type and weapons yield weapon:Type:Skill. A weapon of an unlisted
        /// skill and a utility item yield no kind.
        /// </summary>
        [Theory]
        [InlineData(ItemType.Helmet, Skill.None, "armor:Helmet")]
        [InlineData(ItemType.OneHandedWeapon, Skill.Swords, "weapon:OneHandedWeapon:Swords")]
        [InlineData(ItemType.Shield, Skill.Blocking, "weapon:Shield:Blocking")]
        [InlineData(ItemType.OneHandedWeapon, Skill.Fishing, null)]  // a weapon of no listed skill
        [InlineData(ItemType.Utility, Skill.None, null)]
        public void KindGroupsArmourBySlotAndWeaponsByTypeAndSkill(ItemType type, Skill skill, string expected)
        {
            Assert.Equal(expected, Transmorph.Kind(Item(type, skill)));
        }

        [Fact]
        public void QuestItemsAndBuildToolsHaveNoKind()
        {
            var quest = Item(ItemType.Helmet);
            quest.m_shared.m_questItem = true;
            var hammer = Item(ItemType.OneHandedWeapon, Skill.Swords);
            // Any build-piece table makes the item a tool with no kind, whatever its type and
            // skill.
            hammer.m_shared.m_buildPieces = new GameObject("table").AddComponent<PieceTable>();
            Assert.Null(Transmorph.Kind(quest));
            Assert.Null(Transmorph.Kind(hammer));
            Assert.Null(Transmorph.Kind((ItemDrop.ItemData)null));
        }

        [Fact]
        public void RefusalNamesTheFirstFailingCheck()
        {
            var sword = Item(ItemType.OneHandedWeapon, Skill.Swords);
            // Checks run in order. A null target fails first even with a good look. A target with
            // no kind fails before the null look is checked. Then come a missing or ItemDrop-less
            // look, a look of another skill, and a look without an attach child. A child named
            // attach_skin passes.
            Assert.Equal("fg_tm_no_target", Transmorph.Refusal(null, Prefab(ItemType.Helmet, Skill.None, "attach"), 0));
            Assert.Equal("fg_tm_not_kind", Transmorph.Refusal(Item(ItemType.Utility), null, 0));
            Assert.Equal("fg_tm_no_look", Transmorph.Refusal(sword, null, 0));
            Assert.Equal("fg_tm_no_look", Transmorph.Refusal(sword, new GameObject("bare"), 0));
            Assert.Equal("fg_tm_other_kind", Transmorph.Refusal(sword, Prefab(ItemType.OneHandedWeapon, Skill.Clubs, "attach"), 0));
            Assert.Equal("fg_tm_no_model", Transmorph.Refusal(sword, Prefab(ItemType.OneHandedWeapon, Skill.Swords, "handle"), 0));
            Assert.Null(Transmorph.Refusal(sword, Prefab(ItemType.OneHandedWeapon, Skill.Swords, "attach_skin"), 0));
        }

        [Fact]
        public void RefusalOfASourceItemUsesWhatItShows()
        {
            var sword = Item(ItemType.OneHandedWeapon, Skill.Swords);
            var other = Item(ItemType.OneHandedWeapon, Skill.Swords);
            other.m_dropPrefab = Prefab(ItemType.OneHandedWeapon, Skill.Swords, "attach");
            // With an item as the source, its drop prefab is the look. The same item is refused,
            // and a null source counts as no look.
            Assert.Equal("fg_tm_same", Transmorph.Refusal(sword, sword));
            Assert.Equal("fg_tm_no_look", Transmorph.Refusal(sword, (ItemDrop.ItemData)null));
            Assert.Null(Transmorph.Refusal(sword, other));
        }

        [Fact]
        public void OnlyADirectAttachChildIsAModel()
        {
            var go = new GameObject("Deep");
            var mid = new GameObject("mid");
            mid.transform.SetParent(go.transform);
            new GameObject("attach").transform.SetParent(mid.transform);
            // An attach child one level down does not count, and a null object has no model.
            Assert.False(Transmorph.HasModel(go));
            Assert.False(Transmorph.HasModel(null));
        }
    }
}
