using System.Collections.Generic;
using System.Text;

namespace JalbeRix
{
    /// <summary>
    /// 网络消息结构，由 "(字段,字段,...)" 解析出的字段列表
    /// </summary>
    public class NetWorkRule
    {
        private readonly List<NetWorkRuleData> _Datas;

        public NetWorkRule(string data)
        {
            _Datas = new List<NetWorkRuleData>();

            // Only commas at depth 1, inside the outer parentheses, split fields.
            int depth = 0;
            int start = 0;
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                if (c == '(')
                {
                    if (depth == 0)
                    {
                        start = i + 1;
                    }
                    ++depth;
                }
                else if (c == ')')
                {
                    --depth;
                    if (depth == 0)
                    {
                        AddData(data.Substring(start, i - start));
                    }
                }
                else if (c == ',' && depth == 1)
                {
                    AddData(data.Substring(start, i - start));
                    start = i + 1;
                }
            }
        }

        public List<NetWorkRuleData> Datas
        {
            get { return _Datas; }
        }

        /// <summary>
        /// 结构的数据大小，各字段之和
        /// </summary>
        public int Size
        {
            get
            {
                int size = 0;
                foreach (NetWorkRuleData data in _Datas)
                {
                    size += data.Size;
                }
                return size;
            }
        }

        private void AddData(string field)
        {
            field = field.Trim();
            if (field != "")
            {
                _Datas.Add(new NetWorkRuleData(field));
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("(");
            for (int i = 0; i < _Datas.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(_Datas[i].Name).Append(_Datas[i].ToString());
            }
            return sb.Append(')').ToString();
        }
    }
}
