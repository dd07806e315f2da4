// A stand-in for DevExpress XPO, which no registry here serves: criteria text parsed and written as SQL.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DevExpress.Data.Filtering
{
    /// <summary>
    /// A parsed criteria: property names (plain or [bracketed]), ? parameters, string, number, True, False and
    /// null literals, = == != &lt;&gt; &lt; &lt;= &gt; &gt;=, And, Or, Not, parentheses, Count() and Max(x)
    /// </summary>
    public class CriteriaOperator
    {
        /// <summary>
        /// Only these tokens are read, so the arithmetic operators + - * / that XPO's criteria
        /// language accepts end the parse here with a syntax error, as do In and Between, which are
        /// left over after the comparison.
        /// </summary>
        static readonly Regex s_token = new Regex(@"\s*(\[[^\]]*\]|'(?:[^']|'')*'|\d+(?:\.\d+)?|[A-Za-z_][A-Za-z0-9_]*|==|!=|<>|<=|>=|[=<>()?])\s*");
        static readonly Dictionary<string, string> s_operators = new Dictionary<string, string>
        {
            { "=", "=" }, { "==", "=" }, { "!=", "<>" }, { "<>", "<>" }, { "<", "<" }, { "<=", "<=" }, { ">", ">" }, { ">=", ">=" }
        };

        readonly List<string> m_tokens = new List<string>();
        readonly object[] m_parameters;
        int m_position;
        int m_parameterIndex;
        Func<string, string> m_resolveColumn;
        List<object> m_sqlParameters;

        CriteriaOperator(string criteria, object[] parameters)
        {
            int end = 0;
            for (Match match = s_token.Match(criteria); match.Success && match.Index == end; match = match.NextMatch())
            {
                m_tokens.Add(match.Groups[1].Value);
                end = match.Index + match.Length;
            }
            if (end != criteria.Length)
            {
                throw new ArgumentException("Syntax error in criteria '" + criteria + "' at position " + end.ToString());
            }
            m_parameters = parameters ?? new object[] { null };
        }

        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            CriteriaOperator result = new CriteriaOperator(criteria, parameters);
            result.ToSql(name => name, new List<object>());
            return result;
        }

        /// <summary>
        /// The criteria as SQL: resolveColumn gives the column of a property name, values become @pN parameters
        /// </summary>
        internal string ToSql(Func<string, string> resolveColumn, List<object> sqlParameters)
        {
            m_position = 0;
            m_parameterIndex = 0;
            m_resolveColumn = resolveColumn;
            m_sqlParameters = sqlParameters;
            string sql = Or();
            if (m_position < m_tokens.Count)
            {
                throw new ArgumentException("Syntax error in criteria at '" + m_tokens[m_position] + "'");
            }
            return sql;
        }

        bool Accept(string token)
        {
            if (m_position < m_tokens.Count && String.Equals(m_tokens[m_position], token, StringComparison.OrdinalIgnoreCase))
            {
                m_position++;
                return true;
            }
            return false;
        }

        string Next()
        {
            if (m_position >= m_tokens.Count)
            {
                throw new ArgumentException("Unexpected end of criteria");
            }
            return m_tokens[m_position++];
        }

        void Expect(string token)
        {
            if (!Accept(token))
            {
                throw new ArgumentException("'" + token + "' expected in criteria");
            }
        }

        string Or()
        {
            string sql = And();
            while (Accept("Or"))
            {
                sql = "(" + sql + " OR " + And() + ")";
            }
            return sql;
        }

        string And()
        {
            string sql = Not();
            while (Accept("And"))
            {
                sql = "(" + sql + " AND " + Not() + ")";
            }
            return sql;
        }

        string Not()
        {
            return Accept("Not") ? "NOT " + Not() : Comparison();
        }

        string Comparison()
        {
            string left = Operand();
            if (m_position >= m_tokens.Count || !s_operators.ContainsKey(m_tokens[m_position]))
            {
                return left;
            }
            string op = s_operators[Next()];
            string right = Operand();
            if (right == "NULL" && (op == "=" || op == "<>"))
            {
                return left + (op == "=" ? " IS NULL" : " IS NOT NULL");
            }
            return left + " " + op + " " + right;
        }

        string Operand()
        {
            string token = Next();
            if (token == "(")
            {
                string sql = Or();
                Expect(")");
                return "(" + sql + ")";
            }
            if (token == "?")
            {
                if (m_parameterIndex >= m_parameters.Length)
                {
                    throw new ArgumentException("Too few parameters for criteria");
                }
                return Value(m_parameters[m_parameterIndex++]);
            }
            if (token.StartsWith("'"))
            {
                return Value(token.Substring(1, token.Length - 2).Replace("''", "'"));
            }
            if (Char.IsDigit(token[0]))
            {
                return token;
            }
            foreach (string literal in new string[] { "True", "False", "Null" })
            {
                if (String.Equals(token, literal, StringComparison.OrdinalIgnoreCase))
                {
                    return literal.ToUpperInvariant();
                }
            }
            if (Accept("("))
            {
                if (String.Equals(token, "Count", StringComparison.OrdinalIgnoreCase))
                {
                    Expect(")");
                    return "COUNT(*)";
                }
                if (String.Equals(token, "Max", StringComparison.OrdinalIgnoreCase))
                {
                    string sql = Or();
                    Expect(")");
                    return "MAX(" + sql + ")";
                }
                // Only Count and Max are known here; XPO's own parser also accepts its other
                // functions, such as Upper or Len, which throw in this stub.
                throw new ArgumentException("Unknown function " + token + " in criteria");
            }
            if (token.StartsWith("["))
            {
                token = token.Substring(1, token.Length - 2);
            }
            else if (!Char.IsLetter(token[0]) && token[0] != '_')
            {
                throw new ArgumentException("Syntax error in criteria at '" + token + "'");
            }
            return m_resolveColumn(token);
        }

        string Value(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }
            m_sqlParameters.Add(value);
            return "@p" + (m_sqlParameters.Count - 1).ToString();
        }
    }
}
