/*
 * Generic mutable holders of two to five values in public fields. They keep default reference
 * equality, so two groups holding equal values are not equal.
 */
namespace My
{
    public class ValuesGroup<T1, T2>
    {
        public T1 mVal1;
        public T2 mVal2;
    }

    public class ValuesGroup<T1, T2, T3>
    {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
    }

    public class ValuesGroup<T1, T2, T3, T4>
    {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
        public T4 mVal4;
    }


    public class ValuesGroup<T1, T2, T3, T4, T5>
    {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
        public T4 mVal4;
        public T5 mVal5;
    }
}
