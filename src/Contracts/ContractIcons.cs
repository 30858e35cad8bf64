/*
 * Finds an icon for a contract from its first target, using the item sprite, the creature's trophy
 * or the piece icon depending on the contract kind. The contract board icon is used whenever
 * nothing else resolves.
 */
using UnityEngine;

namespace ValdeTra.Contracts
{
    // Иконки контрактов: игровые штатные спрайты.
    internal static class ContractIcons
    {
        // Иконка по первой цели: предмет → спрайт предмета, существо → трофей, постройка → иконка
        // постройки; если иконка не нашлась — иконка доски контрактов.
        internal static Sprite For(Contract contract)
        {
            // Only the first target is looked at; a null or empty list goes straight to the board
            // icon.
            string first = contract.Targets != null && contract.Targets.Count > 0 ? contract.Targets[0] : null;
            Sprite sprite = null;
            if (first != null)
            {
                if (ContractKinds.TargetsAreItems(contract.Kind)) sprite = ValdeTra.Storage.StorageWindow.ItemIcon(first);
                else if (ContractKinds.TargetsAreCreatures(contract.Kind)) sprite = Trophy(first);
                else if (ContractKinds.TargetsArePieces(contract.Kind)) sprite = PieceIcon(first);
            }
            // Also covers kinds that match none of the three target groups.
            return sprite ?? Board();
        }

        // Иконка постройки доски контрактов.
        internal static Sprite Board()
        {
            // Null if the board prefab or its Piece component cannot be found.
            return PieceIcon("LC_ContractBoard");
        }

        // Иконка первого трофея из дропа существа.
        private static Sprite Trophy(string creature)
        {
            // Without a scene, or for an unknown prefab, the result is null.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(creature) : null;
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop != null)
            {
                foreach (var item in drop.m_drops)
                {
                    var data = item.m_prefab != null ? item.m_prefab.GetComponent<ItemDrop>() : null;
                    // Walks the drop table in order and uses the first trophy-type item it finds.
                    if (data != null && data.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        return data.m_itemData.GetIcon();
                }
            }
            return null;
        }

        private static Sprite PieceIcon(string prefabName)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Null when the prefab has no Piece component.
            return piece != null ? piece.m_icon : null;
        }
    }
}
