namespace TheForest.Items.Inventory;

// Carries the full name of a method the inventory trace selects inside the game.
public class PlayerInventory
{
    public void TryEquip()
    {
    }
}
