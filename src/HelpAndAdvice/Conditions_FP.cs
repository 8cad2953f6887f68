/*
 * Advice conditions that read a value from the AdviceEnvironment through a delegate and compare
 * it, using the test inherited from Condition, with either a second delegate's value or a constant
 * fixed at construction. Each Evaluate call calls the delegates again, so the result follows the
 * current environment. Any test a class does not handle makes Evaluate return false, not throw.
 */
namespace Armada2526.HelpAndAdvice
{
	/// <summary>
	/// Condition that compares two FloatParams
	/// </summary>
	class ConditionDoubleFloatParam : Condition
	{
		FloatParamaterDelegate param1;
		FloatParamaterDelegate param2;

		public ConditionDoubleFloatParam(FloatParamaterDelegate p1, TestCondition t, FloatParamaterDelegate p2)
			: base(t)
		{
			this.param1 = p1;
			this.param2 = p2;
		}

        public override bool Evaluate(AdviceEnvironment env)
        {
            // Both parameters are read before the test is checked, so each delegate runs on every
            // evaluation.
            var p1 = param1(env);
            var p2 = param2(env);

            switch( test )
            {
                case TestCondition.Eq:
                    // Exact float equality, with no tolerance. If either value is NaN, every test
                    // here is false except NotEq.
                    return p1 == p2;
                case TestCondition.LtEq:
                    return p1 <= p2;
                case TestCondition.Lt:
                    return p1 < p2;
                case TestCondition.Gt:
                    return p1 > p2;
                case TestCondition.GtEq:
                    return p1 >= p2;
                case TestCondition.NotEq:
                    return p1 != p2;
            }

            // Reached for any test not listed above.
            return false;
        }
	}

	/// <summary>
	/// Condition that compares one FloatParam to a constant value
	/// </summary>
	class ConditionSingleFloatParam : Condition
	{
		protected float value;

		FloatParamaterDelegate param1;

		public ConditionSingleFloatParam(FloatParamaterDelegate p1, TestCondition t, float val)
			: base(t)
		{
			param1 = p1;
			value = val;
		}

        public override bool Evaluate(AdviceEnvironment env)
        {
            var p1 = param1(env);

            switch( test )
            {
                case TestCondition.Eq:
                    // Exact comparison with the constant, so a computed 0.1 + 0.2 does not equal
                    // 0.3f.
                    return p1 == value;
                case TestCondition.LtEq:
                    return p1 <= value;
                case TestCondition.Lt:
                    return p1 < value;
                case TestCondition.Gt:
                    return p1 > value;
                case TestCondition.GtEq:
                    return p1 >= value;
                case TestCondition.NotEq:
                    return p1 != value;
            }

            return false;
        }
	}

	/// <summary>
	/// Condition that compares one boolParam to a constant value
	/// </summary>
	class ConditionSingleBoolParam : Condition
	{
		protected bool value;

		BoolParamaterDelegate param1;

		public ConditionSingleBoolParam(BoolParamaterDelegate p1, TestCondition t, bool val)
			: base(t)
		{
			this.param1 = p1;
			this.value = val;
		}

        public override bool Evaluate(AdviceEnvironment env)
        {
            var p1 = param1( env );

            // Only Eq and NotEq make sense for bools; ordering tests such as Lt evaluate to false.
            switch( test )
            {
                case TestCondition.Eq:
                    return p1 == value;
                case TestCondition.NotEq:
                    return p1 != value;
            }

            return false;
        }
	}

	class ConditionSingleStringParam : Condition
	{
		protected string value;

		StringParamaterDelegate param1;

		public ConditionSingleStringParam(StringParamaterDelegate p1, TestCondition t, string val)
			: base(t)
		{
			this.param1 = p1;
			this.value = val;
		}

        public override bool Evaluate(AdviceEnvironment env)
        {
            string p1 = param1(env);

            // The string == operator compares contents, and two nulls count as equal. Only Eq and
            // NotEq are handled.
            switch( test )
            {
                case TestCondition.Eq:
                    return p1 == value;
                case TestCondition.NotEq:
                    return p1 != value;
            }

            return false;
        }
	}

}
