// STAND-IN for the register maker's driver (Atol.Drivers10.Fptr) and for the fiscal register behind it.
// No registry serves the driver and no register is attached here. This keeps one register's state in
// memory for each port address and prints its paper to standard output, one line each, marked with the
// register's serial number. Written from the calls that src/ makes; only those members are here.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        string version();

        int setParam(int paramId, string value);

        int utilMapping();

        string getParamString(int paramId);

        int readNextRecord();

        int destroy();
    }

    public class Fptr : IFptr
    {
        private class Register
        {
            public string Serial;
            public Dictionary<uint, uint> Settings = new();
            public int Shift, DocumentNumber, ReceiptNumber;
            public DateTime? ShiftOpened;
            public double Cash;
            public List<(int Type, string Payment, double Sum)> ShiftPayments = new();
            public List<string> LastDocument = new();
            public Dictionary<int, JObject> Documents = new();
        }

        private const int NoConnection = 2, NotSupported = 3, BadTask = 4, Refused = 5, NoMoreRecords = 6;

        private static readonly Dictionary<string, Register> registers = new();
        private static readonly string[] receiptTypes = { "sell", "sellReturn", "buy", "buyReturn" };
        private static readonly string[] receiptTitles = { "ПРИХОД", "ВОЗВРАТ ПРИХОДА", "РАСХОД", "ВОЗВРАТ РАСХОДА" };
        private static readonly string[] taskTypes = receiptTypes.Concat(new[] { "openShift", "closeShift", "reportX", "getFnDocument" }).ToArray();
        private static readonly string[] paymentTypes = { "cash", "electronically" };
        private static readonly string[] paymentObjects = { "", "commodity", "excise", "job", "service" };
        private static readonly string[] paymentMethods = { "", "fullPrepayment", "prepayment", "advance", "fullPayment", "partialPayment", "credit", "creditPayment" };
        private static int recordsCount;

        private readonly Dictionary<string, string> pending = new(), settings = new();
        private readonly Dictionary<int, object> parameters = new();
        private Register register;
        private bool opened;
        private int error;
        private string errorText = "";
        private IEnumerator<string> records;
        private string recordsId;

        public string version() => "stand-in";

        public int setSingleSetting(string name, string value)
        {
            pending[name] = value;
            return 0;
        }

        public int applySingleSettings()
        {
            foreach (var setting in pending) settings[setting.Key] = setting.Value;
            pending.Clear();
            return 0;
        }

        private string Setting(string name) => settings.GetValueOrDefault(name) ?? "";

        private string Address() => Setting("Port") switch
        {
            "1" => "USB$" + Setting("UsbDevicePath"),
            "2" => "NET$" + Setting("IPAddress") + ":" + Setting("IPPort"),
            "3" => "BT$" + Setting("MACAddress"),
            _ => "COM$" + Setting("ComFile"),
        };

        private static string[] UsbKeys() => (Environment.GetEnvironmentVariable("FPTR_USB_DEVICES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A serial port is there while its file is; a USB path when it is "auto" or a key of
        // FPTR_USB_DEVICES; a network or Bluetooth register always.
        private bool Present() => Setting("Port") switch
        {
            "1" => Setting("UsbDevicePath") == "auto" || UsbKeys().Contains(Setting("UsbDevicePath")),
            "2" or "3" => true,
            _ => File.Exists(Setting("ComFile")),
        };

        private int Ok()
        {
            error = 0;
            errorText = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string text)
        {
            error = code;
            errorText = text;
            return -1;
        }

        public int errorCode() => error;

        public string errorDescription() => errorText;

        public int open()
        {
            if (!Present()) return Fail(NoConnection, "Нет связи");
            lock (registers)
            {
                string address = Address();
                if (!registers.TryGetValue(address, out register))
                {
                    // The serial number is 14 digits taken from the SHA-256 of the port address,
                    // so the same address always gives the same serial; a real register reports
                    // the number it was made with.
                    ulong number = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(address)));
                    registers[address] = register = new Register { Serial = (number % 100000000000000).ToString("D14") };
                }
            }
            opened = true;
            return Ok();
        }

        public bool isOpened() => opened;

        public int close()
        {
            opened = false;
            return Ok();
        }

        public int destroy() => close();

        // The register's own calls: they fail while it is not open or not there.
        private int Device(Func<int> call)
        {
            if (!opened || !Present()) return Fail(NoConnection, "Нет связи");
            lock (register) return call();
        }

        public int setParam(int paramId, string value) => Set(paramId, value);

        public int setParam(int paramId, uint value) => Set(paramId, value);

        public int setParam(int paramId, bool value) => Set(paramId, value);

        private int Set(int paramId, object value)
        {
            parameters[paramId] = value;
            return 0;
        }

        public string getParamString(int paramId) => Convert.ToString(parameters.GetValueOrDefault(paramId, ""), CultureInfo.InvariantCulture);

        public uint getParamInt(int paramId) => Convert.ToUInt32(parameters.GetValueOrDefault(paramId, 0u));

        public double getParamDouble(int paramId) => Convert.ToDouble(parameters.GetValueOrDefault(paramId, 0.0));

        public bool getParamBool(int paramId) => Convert.ToBoolean(parameters.GetValueOrDefault(paramId, false));

        public int utilMapping()
        {
            if (getParamString(65652) != "UsbDevicePath") return Fail(NotSupported, "Неподдерживаемый тип");
            // The choices are "auto" plus the keys listed in FPTR_USB_DEVICES, not the devices
            // found on the USB bus as the driver finds them.
            var keys = new[] { "auto" }.Concat(UsbKeys());
            parameters[65653] = new JArray(keys.Select(key => new JObject { ["key"] = key, ["description"] = "USB " + key })).ToString();
            return Ok();
        }

        /// <summary>
        /// Device settings are only kept in this in-memory map and change nothing else the stub
        /// does, whereas on a register they alter how it works.
        /// </summary>
        public int writeDeviceSetting() => Device(() =>
        {
            register.Settings[getParamInt(65650)] = getParamInt(65651);
            return Ok();
        });

        public int readDeviceSetting() => Device(() =>
        {
            parameters[65651] = register.Settings.GetValueOrDefault(getParamInt(65650));
            return Ok();
        });

        /// <summary>
        /// These four only check the connection and succeed. The driver's calls of these names act
        /// on the register: they sound, restart, cancel the open receipt or check the last
        /// document.
        /// </summary>
        public int checkDocumentClosed() => Device(Ok);

        public int cancelReceipt() => Device(Ok);

        public int beep() => Device(Ok);

        public int deviceReboot() => Device(Ok);

        public int lineFeed() => Device(() => Paper(""));

        public int printText() => Device(() => Paper(getParamString(65536)));

        /// <summary>
        /// No barcode type or layout is read. The data is printed as a text line marked [QR], where
        /// the driver prints the code itself in the type that was set.
        /// </summary>
        public int printBarcode() => Device(() => Paper("[QR] " + getParamString(65576)));

        private int Paper(params string[] lines)
        {
            foreach (string line in lines) Console.WriteLine(register.Serial + "| " + line);
            return Ok();
        }

        private static string Money(double sum) => sum.ToString("0.00", CultureInfo.InvariantCulture);

        private double ShiftSum(int type, string payment) => register.ShiftPayments.Where(p => p.Type == type && p.Payment == payment).Sum(p => p.Sum);

        public int queryData() => Device(() =>
        {
            // Only six request types are answered and any other fails with NotSupported, whereas
            // the driver answers many more.
            switch (getParamInt(65587))
            {
                case 1:
                    parameters[65613] = register.Cash;
                    break;
                case 7:
                    parameters[65613] = ShiftSum((int)getParamInt(65545), paymentTypes.ElementAtOrDefault((int)getParamInt(65564)));
                    break;
                case 14:
                    parameters[65592] = register.ShiftOpened == null ? 0u : DateTime.Now - register.ShiftOpened > TimeSpan.FromHours(24) ? 2u : 1u;
                    break;
                case 16:
                    parameters[65559] = register.Serial;
                    break;
                case 18:
                    parameters[65601] = 32u;
                    break;
                case 41:
                    parameters[65594] = true;
                    parameters[65595] = false;
                    break;
                default:
                    return Fail(NotSupported, "Неподдерживаемый запрос");
            }
            return Ok();
        });

        // The task in 65645 when it is one the register knows, else null with the reason.
        private JObject Task(out string problem)
        {
            JObject task = null;
            try { task = JObject.Parse(getParamString(65645)); } catch (Exception e) { problem = e.Message; return null; }
            string type = task["type"]?.ToString();
            bool positionsComplete = task["items"] is JArray items && items.Count > 0
                && items.Where(item => (string)item["type"] == "position").All(item => item["name"] != null && item["price"] != null && item["quantity"] != null);
            // Only the eight types in taskTypes are known, and only the fields of positions are
            // checked. The driver's JSON tasks have many more types and a fuller check.
            problem = !taskTypes.Contains(type) ? "Неизвестный тип задания: " + type
                : receiptTypes.Contains(type) && !positionsComplete ? "Нет позиций чека или у позиции нет name, price, quantity"
                : null;
            return problem == null ? task : null;
        }

        public int validateJson() => Task(out string problem) != null ? Ok() : Fail(BadTask, problem);

        public int processJson() => Device(() =>
        {
            JObject task = Task(out string problem);
            if (task == null) return Fail(BadTask, problem);
            string type = (string)task["type"];
            if (type == "getFnDocument")
            {
                if (!register.Documents.TryGetValue((int?)task["fiscalDocumentNumber"] ?? 0, out JObject tlv)) return Fail(Refused, "Документ не найден");
                parameters[65645] = new JObject { ["documentTLV"] = tlv }.ToString();
                return Ok();
            }
            if (type == "reportX")
            {
                parameters[65645] = "";
                return Paper("ОТЧЕТ БЕЗ ГАШЕНИЯ", "СМЕНА " + register.Shift, "ПРИХОД НАЛИЧНЫМИ =" + Money(ShiftSum(1, "cash")),
                    "ПРИХОД БЕЗНАЛИЧНЫМИ =" + Money(ShiftSum(1, "electronically")), "НАЛИЧНЫХ В КАССЕ =" + Money(register.Cash));
            }
            bool electronically = (bool?)task["electronically"] ?? false;
            if (type == "openShift")
            {
                if (register.ShiftOpened != null) return Fail(Refused, "Смена уже открыта");
                return Document(OpenShift(), electronically, new JObject());
            }
            if (type == "closeShift")
            {
                if (register.ShiftOpened == null) return Fail(Refused, "Смена закрыта");
                register.ShiftOpened = null;
                return Document(new List<string> { "ЗАКРЫТИЕ СМЕНЫ", "СМЕНА " + register.Shift, "НАЛИЧНЫХ В КАССЕ =" + Money(register.Cash) }, electronically, new JObject());
            }

            var positions = task["items"].Where(item => (string)item["type"] == "position").ToList();
            double Amount(JToken position) => (double?)position["amount"] ?? (double)position["price"] * (double)position["quantity"];
            double total = Math.Round(positions.Sum(Amount), 2);
            var payments = (task["payments"] as JArray ?? new JArray()).ToList();
            double Paid(string payment) => payments.Where(p => (string)p["type"] == payment).Sum(p => (double?)p["sum"] ?? 0);
            double paid = payments.Sum(p => (double?)p["sum"] ?? 0);
            if (paid < total) return Fail(Refused, "Сумма оплаты меньше итога чека");

            int kind = Array.IndexOf(receiptTypes, type) + 1;
            double change = paid - total, cash = Paid("cash") - change;
            register.Cash += (type == "sell" || type == "buyReturn" ? 1 : -1) * cash;
            if (register.ShiftOpened == null) Document(OpenShift(), electronically, new JObject());
            register.ShiftPayments.Add((kind, "cash", cash));
            register.ShiftPayments.Add((kind, "electronically", Paid("electronically")));
            register.ReceiptNumber++;

            var lines = new List<string> { receiptTitles[kind - 1] };
            foreach (JToken position in positions)
            {
                lines.Add((string)position["name"]);
                lines.Add($"{position["quantity"]} x {position["price"]} = {Money(Amount(position))}");
            }
            lines.Add("ИТОГ =" + Money(total));
            lines.AddRange(payments.Select(p => $"{p["type"]} ={Money((double?)p["sum"] ?? 0)}"));
            if (change > 0) lines.Add("СДАЧА =" + Money(change));
            lines.Add("КАССИР " + task["operator"]?["name"]);

            // The four fixed strings near the end of this document are the same for every register
            // and receipt; a real register fills those fields from its registration.
            return Document(lines, electronically, new JObject { ["fiscalReceiptNumber"] = register.ReceiptNumber, ["total"] = total }, fiscal => new JObject
            {
                ["1054"] = kind,
                ["1059"] = new JArray(positions.Select(position => new JObject
                {
                    ["1030"] = position["name"],
                    ["1079"] = position["price"],
                    ["1023"] = position["quantity"],
                    ["1043"] = Amount(position),
                    ["1212"] = Array.IndexOf(paymentObjects, (string)position["paymentObject"] ?? "commodity"),
                    ["1214"] = Array.IndexOf(paymentMethods, (string)position["paymentMethod"] ?? "fullPayment"),
                })),
                ["1020"] = total,
                ["1031"] = cash,
                ["1081"] = Paid("electronically"),
                ["1215"] = Paid("prepaid"),
                ["1216"] = Paid("credit"),
                ["1048"] = "ООО Стенд",
                ["1018"] = "7700000000",
                ["1009"] = "г. Москва, ул. Тестовая, 1",
                ["1187"] = "Магазин",
                ["1021"] = task["operator"]?["name"],
                ["1036"] = register.Serial,
                ["1037"] = fiscal["registrationNumber"],
                ["1038"] = register.Shift,
                ["1042"] = register.ReceiptNumber,
                ["1012"] = fiscal["fiscalDocumentDateTime"],
                ["1041"] = fiscal["fnNumber"],
                ["1040"] = fiscal["fiscalDocumentNumber"],
            });
        });

        private List<string> OpenShift()
        {
            register.Shift++;
            register.ShiftOpened = DateTime.Now;
            register.ReceiptNumber = 0;
            register.ShiftPayments.Clear();
            return new List<string> { "ОТКРЫТИЕ СМЕНЫ", "СМЕНА " + register.Shift };
        }

        // Numbers and signs a fiscal document, prints it unless it goes electronically, keeps it as
        // the last document and answers its fiscalParams.
        private int Document(List<string> lines, bool electronically, JObject fiscal, Func<JObject, JObject> tlv = null)
        {
            int number = ++register.DocumentNumber;
            // The fiscal sign is a hash of the serial, the number and the printed text, whereas on
            // a real register the fiscal storage computes it.
            string sign = (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(register.Serial + number + string.Join("\n", lines)))) % 10000000000).ToString("D10");
            fiscal["fiscalDocumentDateTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            fiscal["fiscalDocumentNumber"] = number;
            fiscal["fiscalDocumentSign"] = sign;
            fiscal["fnNumber"] = "99" + register.Serial;
            fiscal["registrationNumber"] = "00" + register.Serial;
            fiscal["shiftNumber"] = register.Shift;
            fiscal["fnsUrl"] = "www.nalog.gov.ru";
            if (tlv != null) register.Documents[number] = tlv(fiscal);

            lines.Insert(0, "ККТ ЗН " + register.Serial);
            lines.Add($"ФД {number} ФП {sign}");
            register.LastDocument = lines;
            if (!electronically) Paper(lines.ToArray());
            parameters[65645] = new JObject { ["fiscalParams"] = fiscal }.ToString();
            return Ok();
        }

        public int beginReadRecords() => Device(() =>
        {
            // No parameter is read: the records are always the printed lines of the last document.
            // The real driver reads the kind of records set before the call.
            records = register.LastDocument.ToList().GetEnumerator();
            parameters[65764] = recordsId = Interlocked.Increment(ref recordsCount).ToString();
            return Ok();
        });

        public int readNextRecord() => Device(() =>
        {
            if (records == null || getParamString(65764) != recordsId || !records.MoveNext()) return Fail(NoMoreRecords, "Нет больше записей");
            parameters[65536] = records.Current;
            return Ok();
        });

        public int endReadRecords()
        {
            records = null;
            return Ok();
        }
    }
}
