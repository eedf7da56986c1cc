/*
 * Scans the item table for the first item whose prefab is a vein collector of vein-miner type, and
 * caches the match so later calls skip the scan.
 */
namespace DSPBlueprintOffset
{
    /// <summary>
    /// 定位游戏内的「大型采矿机」物品。
    /// 判定：prefabDesc.veinMiner + isVeinCollector + minerType == Vein。
    /// 首次找到后缓存结果。
    /// </summary>
    internal static class GiantMinerResolver
    {
        private static ItemProto _cached;

        internal static ItemProto Find()
        {
            // Only a found item is cached. A null result leaves the cache empty, so the next call
            // scans again.
            if (_cached != null) return _cached;
            foreach (var p in LDB.items.dataArray)
            {
                if (p == null || p.prefabDesc == null) continue;
                var pd = p.prefabDesc;
                if (pd.veinMiner && pd.isVeinCollector && pd.minerType == EMinerType.Vein)
                {
                    _cached = p;
                    BlueprintOffsetPlugin.LogToolbox($"大型采矿机 = item {p.ID} {p.name} (modelIndex={pd.modelIndex})");
                    return p;
                }
            }
            return null;
        }
    }
}
