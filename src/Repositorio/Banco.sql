-- Esquema da rotina que gera a fila de e-mail. Pode ser carregado mais de uma vez.
CREATE TABLE IF NOT EXISTS parametro_sistema (
    tempo_padrao_processamento integer NOT NULL
);
INSERT INTO parametro_sistema (tempo_padrao_processamento)
SELECT 5 WHERE NOT EXISTS (SELECT 1 FROM parametro_sistema);

-- E-mails que o sistema registra.
CREATE TABLE IF NOT EXISTS email (
    id serial PRIMARY KEY,
    destinatario text NOT NULL,
    assunto text NOT NULL,
    mensagem text NOT NULL
);

-- Fila de e-mail.
CREATE TABLE IF NOT EXISTS fila_email (
    id serial PRIMARY KEY,
    email_id integer NOT NULL UNIQUE REFERENCES email (id),
    data_inclusao timestamp NOT NULL DEFAULT now()
);

-- Põe na fila cada e-mail que ainda não está nela.
CREATE OR REPLACE PROCEDURE gerar_fila_email()
LANGUAGE sql
AS $$
    INSERT INTO fila_email (email_id)
    SELECT e.id FROM email e
    WHERE NOT EXISTS (SELECT 1 FROM fila_email f WHERE f.email_id = e.id);
$$;
