namespace Melvator.DrasaVio.DataStore
{
    public class DrasaVioSetting
    {
        public DrasaVioSetting(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
