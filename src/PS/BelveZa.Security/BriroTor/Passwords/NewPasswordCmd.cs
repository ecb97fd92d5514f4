/*
 * Generates one password and writes it to the pipeline.
 */
using System.Management.Automation;
using Belveza.Security;

namespace BriroTor.Passwords
{
    [Cmdlet("New", "Password")]
    [OutputType(typeof(string))]
    public class NewPasswordCmd : PSCmdlet
    {
        [Parameter]
        public SwitchParameter Complex { get; set; }

        [Parameter]
        public SwitchParameter UpperCase { get; set; }

        [Parameter]
        public SwitchParameter LowerCase { get; set; }

        [Parameter]
        public int? MinLength { get; set; }

        [Parameter]
        public int? MaxLength { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            PasswordGenerator generator = new PasswordGenerator(null, null, true, true, true, null);
            // Each of these three settings is turned off unless its switch is present, so a call
            // without switches gets a generator with all three disabled.
            if (!Complex.ToBool())
                generator.Complex(false);
            if (!UpperCase.ToBool())
                generator.UpperCase(false);
            if (!LowerCase.ToBool())
                generator.LowerCase(false);
            // Length bounds change only when given; otherwise the generator keeps its own values.
            if (MinLength.HasValue)
                generator.Minimum = MinLength.Value;
            if (MaxLength.HasValue)
                generator.Maximum = MaxLength.Value;
            WriteObject(generator.Generate());
        }
    }
}
