namespace Entidades
{
    // The callers write several of these values under more than one name. Each such name is an alias of the same
    // value (C# allows `PAGADO = Pagado`): EF stores the int, comparisons and switches see one value.
    // Enum.ToString()/Enum.GetName() on an aliased value may return any of its names: show values with ToFriendlyString().

    public enum EstadoRecibo
    {
        // Pendiente de pago: cuenta como deuda.
        Pendiente = 0,
        PENDIENTE = Pendiente,
        ACTIVO = Pendiente,
        /// <summary>
        /// EMITIDA is the value of Pendiente, so a receipt set back to EMITIDA counts as pending
        /// debt again.
        /// </summary>
        EMITIDA = Pendiente,

        // Cobrado (archivos OCA / Visa / Red Pagos).
        Pagado = 1,
        PAGADO = Pagado,
        PAGO = Pagado,

        CONDONADO = 2,

        PAGO_MANUAL = 3,

        MOROSO = 4,

        // Recibo de un socio inactivado: sigue siendo deuda, vuelve a EMITIDA al reactivarlo.
        Inactivo = 5,
        INACTIVO = Inactivo,

        EfectuadoConSaldoAFavor = 6,
        PAGO_CON_SALDO_A_FAVOR = EfectuadoConSaldoAFavor,

        PAGO_A_TRAVES_DE_WEB_SERVICE = 7,

        Rebotado = 8
    }

    // Ordered by period: Anual < Semestral < Trimestral < Mensual (RecibosServices.ConvertirRecibo splits a receipt
    // into shorter periods when the new value is greater).
    public enum FormaDePago
    {
        // Filters: every forma de pago.
        Todos = -1,
        Todas = Todos,

        // Categories that do not pay (and socios whose payment data was never set).
        NoCorresponde = 0,
        No_Seleccionado = NoCorresponde,
        individual = NoCorresponde,

        Anual = 1,
        ANUAL = Anual,

        Semestral = 2,
        SEMESTRAL = Semestral,

        Trimestral = 3,
        TRIMESTRAL = Trimestral,

        Mensual = 4,
        MENSUAL = Mensual,
        /// <summary>
        /// SuscripcionPorCobrador is the same value as Mensual, so any test for Mensual also
        /// matches it, and it sorts as the shortest period.
        /// </summary>
        SuscripcionPorCobrador = Mensual
    }

    public enum MediosDePago
    {
        // Filters: every medio de pago.
        Todos = -1,

        // Categories that do not pay (and socios whose payment data was never set).
        No_Seleccionado = 0,
        Indefinido = No_Seleccionado,

        // The cobrador collects from the Red Pagos socios (Dashboard: "Red Pagos/Cobrador").
        Red_Pagos = 1,
        RED_PAGOS = Red_Pagos,
        PagoRed = Red_Pagos,
        RedPagos = Red_Pagos,
        Cobrador = Red_Pagos,

        Tarjeta_OCA = 2,
        OCA = Tarjeta_OCA,

        Visa = 3,
        VISA = Visa
    }

    public enum TipoDocumento
    {
        Cedula = 0,
        Pasaporte = 1,
        Dni = 2
    }

    public enum TipoInactividad
    {
        /// <summary>
        /// DEUDA is the only member and also the default value.
        /// </summary>
        DEUDA = 0
    }

    public enum Rubro
    {
        // Puntos acreditados (pago de cuota, acceso a partido, penca): Socio.TotalPremios los suma.
        Credito = 0,
        Accreditation = Credito,

        // Puntos debitados: Socio.TotalPremios los resta.
        Debit = 1
    }

    public enum EstadoSocio
    {
        Todos = -1,
        InActivo = 0,
        Activo = 1,
        Activos = Activo
    }

    public enum AntiguedadDeuda
    {
        Todas = -1,
        MenosDe30Dias = 0,
        A30Dias90Dias = 1,
        A90Dias180Dias = 2,
        A180Dias360Dias = 3,
        A360Dias720Dias = 4,
        Mas720Dias = 5
    }

    // Any other value (e.g. -1) means "todos" in ReportesServices.
    public enum MontoDeuda
    {
        Sin = 0,
        De1A1000 = 1,
        De1001a3000 = 2,
        De3001a5000 = 3,
        Mas5000 = 4
    }

    public enum EsUsuarioExterno
    {
        No = 0,
        NO_ES = No,
        Si = 1
    }

    public enum EstadoMailDeuda
    {
        /// <summary>
        /// This PENDIENTE belongs to a separate enum. It equals EstadoRecibo.PENDIENTE only as an
        /// int, and the two cannot be compared without a cast.
        /// </summary>
        PENDIENTE = 0,
        REBOTADO = 1
    }

    public enum MailDeudoresIncluirNombre
    {
        NO_INCLUIR = 0,
        NOMBRE = 1,
        APELLIDO = 2,
        NOMBRE_Y_APELLIDO = 3
    }

    public enum MailDeudoresIncluirRecibos
    {
        NO_INCLUIR = 0,
        PENDIENTES = 1,
        TODOS = 2
    }

    // Kind of a Notification (TempData["Notifcacion"]).
    public enum Type
    {
        /// <summary>
        /// Lower-case and upper-case names are interchangeable: Type.error and Type.ERROR are the
        /// same value.
        /// </summary>
        success = 0,
        Success = success,
        SUCCESS = success,

        error = 1,
        Error = error,
        ERROR = error,

        info = 2,

        warning = 3,

        progress = 4
    }
}
