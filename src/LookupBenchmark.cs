/*
 * Times four ways of finding a string among 80 random keys and logs the time and hit count of each
 * run. RunBenchmark puts the same keys in a Dictionary, a NodeList of KeyNode items and an array,
 * sorts the array by ordinal order, then performs 100000 lookups per run by linear array scan, by
 * walking the list, by dictionary lookup and by binary search.
 */
using DebugConsole = UnityEngine.Debug;

public class LookupBenchmark 
{
    /// <summary>
    /// Returns the first index at or after start that holds value, or -1 when none does, including
    /// when start is at or past the end.
    /// </summary>
    static int IndexOf(string text, char value, int start = 0)
    {
        for (int length = text.Length; start < length; ++start)
        {
            if (text[start] == value)
                return start;
        }
        return -1;
    }

    static void Swap(ref int first, ref int second)
    {
        int tmp = second;
        second = first;
        first = tmp;
    }

    static bool TryParseUInt(string text, out uint value)
    {
        value = 0;
        if (text.Length == 0)
        {
            return false;
        }

        int position = 0;

        do
        {
            // Multiplies by 10 as 8v + 2v: reading "42" gives 4, then 4 * 10 + 2 = 42.
            value = (value << 3) + (value << 1); // *10
            // The subtraction is unsigned, so a character below '0' wraps to a huge value and
            // fails the same digit > 9 test as one above '9'.
            uint digit = (uint)text[position] - '0';
            if (digit > 9)
            {
                return false;
            }
            value += digit;
        } while (++position < text.Length);

        return true;
    }

    static bool TryParseInt(string text, out int value)
    {
        value = 0;
        if (text.Length == 0)
        {
            return false;
        }

        int position = 0;
        bool negative = false;
        // A leading minus needs at least one digit after it: "-" alone fails, "+5" fails at '+',
        // and "-12" accumulates 12 and is negated at the end.
        if (text[0] == '-')
        {
            if (text.Length == 1)
                return false;

            position = 1;
            negative = true;
        }

        do
        {
            value = (value << 3) + (value << 1); // *10
            uint digit = (uint)text[position] - '0';
            if (digit > 9)
            {
                return false;
            }
            value += (int)digit;
        } while (++position < text.Length);

        if (negative)
            value = -value;

        return true;
    }

    /// <summary>
    /// List node carrying one key, so the list run can compare strings while walking First and
    /// Next.
    /// </summary>
    private class KeyNode : CombineSource
    {
        internal string Key;

        internal KeyNode(string key)
        {
            Key = key;
        }
    }

    public static void RunBenchmark()
    {
        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        int index;
        System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>(80);
        string[] keys = new string[80];
        NodeList list = new NodeList();

        for (int keyIndex = 0; keyIndex < 80; ++keyIndex)
        {
            string key = string.Empty;
            for (index = 0; index < 12; ++index)
            {
                // Each key is 12 characters whose codes are 48 plus a GameUtils.RandomIndex(0x4a)
                // result.
                key += (char)(48 + GameUtils.RandomIndex(0x4a));
            }

            keys[keyIndex] = key;
            // Dictionary.Add throws on an existing key, so a repeated random key stops the
            // benchmark here.
            dictionary.Add(key, key);
            list.Add(new KeyNode(key));
        }

        // Ordinal sorting matches the string.CompareOrdinal comparisons of the binary search in
        // run 3; any other ordering would make it miss keys.
        System.Array.Sort(keys, System.StringComparer.Ordinal);

        for (int run = 0; run < 4; ++run)
        {
            stopwatch.Reset();
            stopwatch.Start();
            int found = 0;
            switch (run)
            {
                case 0:
                    {
                        // Keys are taken in sorted array order, so a key at position i costs i + 1
                        // comparisons, about 40 on average over the 80 keys.
                        for (int lookup = 0; lookup < 0x186a0; ++lookup)
                        {
                            string key = keys[lookup % 80];
                            for (index = 0; index < keys.Length; ++index)
                            {
                                if (keys[index] == key)
                                {
                                    ++found;
                                    break;
                                }
                            }
                        }
                        break;
                    }
                case 1:
                    {
                        for (int lookup = 0; lookup < 100000; ++lookup)
                        {
                            string key = keys[lookup % 80];
                            for (KeyNode node = list.First as KeyNode; node != null; node = node.Next as KeyNode)
                            {
                                if (node.Key == key)
                                {
                                    ++found;
                                    break;
                                }
                            }
                        }
                        break;
                    }
                case 2:
                    {
                        for (int lookup = 0; lookup < 100000; ++lookup)
                        {
                            string key = keys[lookup % 80];
                            bool exists = dictionary.TryGetValue(key, out key);
                            if (exists)
                            {
                                ++found;
                            }
                            else
                            {
                                DebugConsole.LogWarningFormat("Couldn\'t find \'{0}\' in Dic\n", key);
                            }
                        }
                        break;
                    }
                case 3:
                    {
                        for (int lookup = 0; lookup < 0x186a0; ++lookup)
                        {
                            string key = keys[lookup % 80];
                            int low = 0;
                            int high = keys.Length - 1;

                            do
                            {
                                // low and high bound the part of the sorted array that can still
                                // hold the key; each miss halves it, so at most 7 probes cover 80
                                // keys.
                                int middle = (low + high) / 2;
                                int comparison = string.CompareOrdinal(key, keys[middle]);
                                if (comparison == 0)
                                {
                                    ++found;
                                    break;
                                }

                                if (comparison < 0)
                                {
                                    high = middle - 1;
                                }
                                else if (comparison > 0)
                                {
                                    low = middle + 1;
                                }
                            } while (low <= high);
                        }
                        break;
                    }
            }

            // Every key searched for comes from the key set, so each run should report a total of
            // 100000; Elapsed is read before Stop, so the logging falls outside the measured time.
            DebugConsole.Log("Run " + run + ": " + stopwatch.Elapsed.TotalMilliseconds + " ms (Total = " + found + ")");
            stopwatch.Stop();
        }
    }
}
