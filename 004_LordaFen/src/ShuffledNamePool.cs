/*
 * Hands out names from a fixed list of ten without repeating, until every one has been used. The
 * list is then refilled and reshuffled. NextItem holds a lock, so concurrent callers never receive
 * the same entry from one round.
 */
using System;
using System.Collections.Generic;

internal sealed class ShuffledNamePool
{
    private static readonly string[] names = new string[]
    {
        "哄堂狂笑",
        "嗤之以鼻",
        "张口结舌",
        "拍案叫绝",
        "冷眼以对",
        "火上浇油",
        "粉饰太平",
        "随声附和",
        "丢人现眼",
        "兴风作浪",
    };
    private readonly Random random;
    private readonly object locker = new object();
    private readonly List<string> copyedNames = new List<string>();

    public ShuffledNamePool()
    {
        this.random = new Random();
        this.RandAllName();
    }

    public string NextItem()
    {
        lock (locker)
        {
            if(copyedNames.Count == 0)
            {
                RandAllName();
            }
            // A random index is taken from the remaining entries and removed, so each round
            // returns all ten names exactly once.
            int nextIndex = this.random.Next(copyedNames.Count);
            string result = copyedNames[nextIndex];
            copyedNames.RemoveAt(nextIndex);
            return result;
        }
    }

    private void RandAllName()
    {
        copyedNames.Clear();
        copyedNames.AddRange(names);
        // Fisher–Yates shuffle: each position from the end swaps with a random position at or
        // below it.
        for (int i = copyedNames.Count - 1; i > 0; i--)
        {
            int temp = random.Next(i + 1);
            string tempValue = copyedNames[i];
            copyedNames[i] = copyedNames[temp];
            copyedNames[temp] = tempValue;
        }
    }
}
