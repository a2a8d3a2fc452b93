-- Schema of ApplicationDbContext for SQLite (EF6 store model as EdmxWriter prints it).
-- Text columns compare case-insensitively, as on SQL Server, for which the code was written.
CREATE TABLE [Accesoes] (
    [Id] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [FechaId] uniqueidentifier NOT NULL,
    [FehcaAcceso] datetime NOT NULL,
    [AccesoResult] int NOT NULL,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([FechaId]) REFERENCES [Fechas] ([Id]) ON DELETE CASCADE,
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_Accesoes_FechaId] ON [Accesoes] ([FechaId]);
CREATE INDEX [IX_Accesoes_SocioId] ON [Accesoes] ([SocioId]);
CREATE TABLE [Fechas] (
    [Id] uniqueidentifier NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE NOT NULL,
    [Dia] datetime NOT NULL,
    [MultiplicadorPuntos] float NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [Socios] (
    [SocioID] uniqueidentifier NOT NULL,
    [NroSocio] int NOT NULL,
    [Activo] bit NOT NULL,
    [CarnetImpreso] bit NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE NOT NULL,
    [SegundoNombre] nvarchar COLLATE NOCASE,
    [Apellido] nvarchar COLLATE NOCASE NOT NULL,
    [SegundoApellido] nvarchar COLLATE NOCASE,
    [Ci] nvarchar COLLATE NOCASE NOT NULL,
    [TipoDocumento] int NOT NULL,
    [FechaNacimiento] datetime NOT NULL,
    [telefono] nvarchar COLLATE NOCASE,
    [celular] nvarchar COLLATE NOCASE,
    [Email] nvarchar COLLATE NOCASE,
    [Email2] nvarchar COLLATE NOCASE,
    [Pais] nvarchar COLLATE NOCASE,
    [Departamento] nvarchar COLLATE NOCASE,
    [Direccion] nvarchar COLLATE NOCASE NOT NULL,
    [FechaIngreso] datetime NOT NULL,
    [CategoriaId] uniqueidentifier NOT NULL,
    [CanalDeIngresoId] uniqueidentifier NOT NULL,
    [Referido] bit NOT NULL,
    [NroReferente] nvarchar COLLATE NOCASE,
    [FormaDePago] int NOT NULL,
    [Foto_Nombre] nvarchar COLLATE NOCASE,
    [Foto_Extension] nvarchar COLLATE NOCASE,
    [Foto_ContentType] nvarchar COLLATE NOCASE,
    [MedioDePago] int NOT NULL,
    [NroTarjeta] nvarchar COLLATE NOCASE,
    [VtoTarjetaMes] int NOT NULL,
    [VtoTarjetaAno] int NOT NULL,
    [CiTitularTarjeta] nvarchar COLLATE NOCASE,
    [TipoDocumentoTitular] int NOT NULL,
    [InactividadId] uniqueidentifier,
    [FechaComienzoPago] datetime NOT NULL,
    [FechaProximoPago] datetime NOT NULL,
    [NroDeSocioViejo] nvarchar COLLATE NOCASE,
    [SaldoSocio] float NOT NULL,
    [migradoDelSistemaViejo] bit NOT NULL,
    [Interior] bit NOT NULL,
    [DuracionCategoria] int NOT NULL,
    [DuracionCategoriaBackup] int NOT NULL,
    [Comentarios] nvarchar COLLATE NOCASE,
    [Excluido] bit NOT NULL,
    PRIMARY KEY ([SocioID]),
    FOREIGN KEY ([CanalDeIngresoId]) REFERENCES [CanalDeIngresoes] ([Id]) ON DELETE CASCADE,
    FOREIGN KEY ([CategoriaId]) REFERENCES [Categorias] ([CategoriaId]) ON DELETE CASCADE,
    FOREIGN KEY ([InactividadId]) REFERENCES [Inactividads] ([Id])
);
CREATE INDEX [IX_Socios_CanalDeIngresoId] ON [Socios] ([CanalDeIngresoId]);
CREATE INDEX [IX_Socios_CategoriaId] ON [Socios] ([CategoriaId]);
CREATE INDEX [IX_Socios_InactividadId] ON [Socios] ([InactividadId]);
CREATE TABLE [Apuestas] (
    [Id] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [FechaRewardId] uniqueidentifier NOT NULL,
    [Local] int NOT NULL,
    [Visitante] int NOT NULL,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([FechaRewardId]) REFERENCES [FechaRewards] ([Id]) ON DELETE CASCADE,
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_Apuestas_FechaRewardId] ON [Apuestas] ([FechaRewardId]);
CREATE INDEX [IX_Apuestas_SocioId] ON [Apuestas] ([SocioId]);
CREATE TABLE [FechaRewards] (
    [Id] uniqueidentifier NOT NULL,
    [Descripcion] nvarchar COLLATE NOCASE NOT NULL,
    [Inicio] datetime NOT NULL,
    [ResultadoLocal] int,
    [ResultadoVisitante] int,
    [Procesada] bit NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [CanalDeIngresoes] (
    [Id] uniqueidentifier NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE NOT NULL,
    [Descripcion] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
CREATE TABLE [Categorias] (
    [CategoriaId] uniqueidentifier NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE NOT NULL,
    [Descripcion] nvarchar COLLATE NOCASE,
    [Paga] bit NOT NULL,
    [Anual] float NOT NULL,
    [Semestral] float NOT NULL,
    [Trimestral] float NOT NULL,
    [Mensual] float NOT NULL,
    PRIMARY KEY ([CategoriaId])
);
CREATE TABLE [Inactividads] (
    [Id] uniqueidentifier NOT NULL,
    [FechaInactivado] datetime NOT NULL,
    [Motivo] int NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [Premios] (
    [Id] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [Rubro] int NOT NULL,
    [Valor] int NOT NULL,
    [Descripcion] nvarchar COLLATE NOCASE,
    [FechaCreacion] datetime NOT NULL,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_Premios_SocioId] ON [Premios] ([SocioId]);
CREATE TABLE [Reciboes] (
    [ReciboId] uniqueidentifier NOT NULL,
    [NroRecibo] int NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [Estado] int NOT NULL,
    [Monto] float NOT NULL,
    [FechaGenerado] datetime NOT NULL,
    [FechaEfectuado] datetime,
    [Ano] int NOT NULL,
    [Mes] int NOT NULL,
    [FormaDePago] int NOT NULL,
    [Reboto] bit NOT NULL,
    [Discriminator] nvarchar(128) COLLATE NOCASE NOT NULL,
    PRIMARY KEY ([ReciboId]),
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_Reciboes_SocioId] ON [Reciboes] ([SocioId]);
CREATE TABLE [AccesoAufs] (
    [Id] uniqueidentifier NOT NULL,
    [FechaId] uniqueidentifier NOT NULL,
    [FehcaAcceso] datetime NOT NULL,
    [Acceso] int NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE,
    [Cedula] nvarchar COLLATE NOCASE,
    [Carne] nvarchar COLLATE NOCASE,
    [Equipo] nvarchar COLLATE NOCASE,
    [Cargo] nvarchar COLLATE NOCASE,
    [CategoriaCarnet] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
CREATE TABLE [DefinicionMailDeudores] (
    [Id] uniqueidentifier NOT NULL,
    [DiasMinimo] int NOT NULL,
    [DiasMaximo] int NOT NULL,
    [Asunto] nvarchar COLLATE NOCASE,
    [Cabezal_Prefix] nvarchar COLLATE NOCASE,
    [Cabezal_IncluirNombre] int NOT NULL,
    [Cabezal_Subfix] nvarchar COLLATE NOCASE,
    [Cuerpo_Begin] nvarchar COLLATE NOCASE,
    [Cuerpo_IncluirRecibos] int NOT NULL,
    [Cuerpo_End] nvarchar COLLATE NOCASE,
    [Firma] nvarchar COLLATE NOCASE,
    [UltimasFechaGeneracion] datetime,
    PRIMARY KEY ([Id])
);
CREATE TABLE [MailDeudas] (
    [Id] uniqueidentifier NOT NULL,
    [DefinicionMailDeudoresId] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [Estado] int NOT NULL,
    [MotivoRebote] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([DefinicionMailDeudoresId]) REFERENCES [DefinicionMailDeudores] ([Id]) ON DELETE CASCADE,
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_MailDeudas_DefinicionMailDeudoresId] ON [MailDeudas] ([DefinicionMailDeudoresId]);
CREATE INDEX [IX_MailDeudas_SocioId] ON [MailDeudas] ([SocioId]);
CREATE TABLE [ExcluidoMIs] (
    [Id] uniqueidentifier NOT NULL,
    [Cedula] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
CREATE TABLE [NotificacionVitalicioNuevoes] (
    [Id] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [Fecha] datetime NOT NULL,
    [Archivada] bit NOT NULL,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_NotificacionVitalicioNuevoes_SocioId] ON [NotificacionVitalicioNuevoes] ([SocioId]);
CREATE TABLE [Parametros] (
    [Id] uniqueidentifier NOT NULL,
    [EdadFinCadete] int NOT NULL,
    [EdadMinActivo] int NOT NULL,
    [TiempoMinSuscriptorParaSerActivo] int NOT NULL,
    [TiempoMinActivoParaSerVitalicio] int NOT NULL,
    [PorcentajeCuotaSocioInterior] int NOT NULL,
    [CantidadMaximaAccesosSocioInterior] int NOT NULL,
    [SemaforoAmarillo] int NOT NULL,
    [SemaforoRojo] int NOT NULL,
    [InactivarSocios] bit NOT NULL,
    [DiasDeudaInactivar] int NOT NULL,
    [MontoDeudaInactivar] float NOT NULL,
    [SociosInactivadosEsteMes] int NOT NULL,
    [PagoCuota] int NOT NULL,
    [AsistenciaPartido] int NOT NULL,
    [ResultadoPenca] int NOT NULL,
    [ResultadoPencaExacto] int NOT NULL,
    [ultimaFechaGeneracionRecibos] datetime NOT NULL,
    [UltimaFechaGeneracionArchivoRedPagos] datetime NOT NULL,
    [UltimaFechaGeneracionArchivoVisa] datetime NOT NULL,
    [UltimaFechaGeneracionArchivoOCA] datetime NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [PreSocios] (
    [Id] uniqueidentifier NOT NULL,
    [Nombres] nvarchar COLLATE NOCASE,
    [Apellidos] nvarchar COLLATE NOCASE,
    [Nacimiento] datetime,
    [Email] nvarchar COLLATE NOCASE,
    [Telefono] nvarchar COLLATE NOCASE,
    [Cedula] nvarchar COLLATE NOCASE,
    [ImagenBytes] blob,
    PRIMARY KEY ([Id])
);
CREATE TABLE [AspNetRoles] (
    [Id] nvarchar(128) COLLATE NOCASE NOT NULL,
    [Name] nvarchar(256) COLLATE NOCASE NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [AspNetUserRoles] (
    [UserId] nvarchar(128) COLLATE NOCASE NOT NULL,
    [RoleId] nvarchar(128) COLLATE NOCASE NOT NULL,
    PRIMARY KEY ([UserId], [RoleId]),
    FOREIGN KEY ([RoleId]) REFERENCES [AspNetRoles] ([Id]) ON DELETE CASCADE,
    FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
CREATE INDEX [IX_AspNetUserRoles_RoleId] ON [AspNetUserRoles] ([RoleId]);
CREATE INDEX [IX_AspNetUserRoles_UserId] ON [AspNetUserRoles] ([UserId]);
CREATE TABLE [SemiHabilitadoAufs] (
    [Id] uniqueidentifier NOT NULL,
    [Cedula] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
CREATE TABLE [SolicitudImpresionCarnets] (
    [Id] uniqueidentifier NOT NULL,
    [SocioId] uniqueidentifier NOT NULL,
    [Nombre] nvarchar COLLATE NOCASE,
    [SegundoNombre] nvarchar COLLATE NOCASE,
    [Apellido] nvarchar COLLATE NOCASE,
    [SegundoApellido] nvarchar COLLATE NOCASE,
    [DireccionDeEntrega] nvarchar COLLATE NOCASE,
    [HorarioDeEntrega] nvarchar COLLATE NOCASE,
    [UrlFoto] nvarchar COLLATE NOCASE,
    [Activa] bit NOT NULL,
    [Fecha] datetime NOT NULL,
    PRIMARY KEY ([Id]),
    FOREIGN KEY ([SocioId]) REFERENCES [Socios] ([SocioID]) ON DELETE CASCADE
);
CREATE INDEX [IX_SolicitudImpresionCarnets_SocioId] ON [SolicitudImpresionCarnets] ([SocioId]);
CREATE TABLE [AspNetUsers] (
    [Id] nvarchar(128) COLLATE NOCASE NOT NULL,
    [Habilitado] bit NOT NULL,
    [Rol] nvarchar COLLATE NOCASE,
    [OpcionesDashboard_UltimoOkCantidadSociosInactivos] datetime NOT NULL,
    [OpcionesDashboard_OcultarSolicitudesImpresionCarnet] bit NOT NULL,
    [OpcionesDashboard_OcultarRecibosReboteOCA] bit NOT NULL,
    [OpcionesDashboard_OcultarRecibosReboteVisa] bit NOT NULL,
    [OpcionesDashboard_OcultarSociosConSaldoAFavor] bit NOT NULL,
    [OpcionesDashboard_OcultarSociosSinInfoDePago] bit NOT NULL,
    [OpcionesDashboard_OcultarSociosVitalicioConDeuda] bit NOT NULL,
    [OpcionesDashboard_OcultarNuevosVitalicios] bit NOT NULL,
    [UserName] nvarchar(256) COLLATE NOCASE NOT NULL,
    [Email] nvarchar(256) COLLATE NOCASE,
    [PasswordHash] nvarchar COLLATE NOCASE,
    [SecurityStamp] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
CREATE TABLE [UsuariosWebServices] (
    [Id] uniqueidentifier NOT NULL,
    [Usuario] nvarchar COLLATE NOCASE,
    PRIMARY KEY ([Id])
);
