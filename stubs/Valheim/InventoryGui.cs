// Stand-in for Valheim's inventory screen: showing a container fills the container grid's elements from
// its inventory, icons and amounts on filled slots only. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement
{
    public Image m_icon;
    public Text m_amount;
    public Vector2i Position;
}

public class InventoryGrid
{
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public InventoryElement GetElement(int x, int y) => m_elements.Find(element => element.Position.x == x && element.Position.y == y);

    public void UpdateInventory(Inventory inventory)
    {
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); ++y)
        {
            for (int x = 0; x < inventory.GetWidth(); ++x)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                m_elements.Add(new InventoryElement
                {
                    Position = new Vector2i(x, y),
                    m_icon = new Image { enabled = item != null, sprite = item?.GetIcon(), color = new Color(1f, 1f, 1f, 1f) },
                    m_amount = new Text { enabled = item != null, text = item == null ? "" : $"{item.m_stack}/{item.m_shared.m_maxStackSize}" }
                });
            }
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    private readonly InventoryGrid m_containerGrid = new InventoryGrid();
    private Container m_currentContainer;

    public void Show(Container container)
    {
        m_currentContainer = container;
        UpdateContainer();
    }

    /// <summary>
    /// In this stub it runs only from Show, while in Valheim the screen's update calls it every
    /// frame while a container is open.
    /// </summary>
    private void UpdateContainer()
    {
        if (m_currentContainer != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
        }
    }
}
