// Stand-in for Jotunn's custom status effect (Jotunn.Entities.CustomStatusEffect): a status effect
// that ItemManager registers into ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect;
        public bool FixReference;

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}
